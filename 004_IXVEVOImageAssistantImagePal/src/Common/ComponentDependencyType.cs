/*
 * Enumerates ten component dependency kinds, numbered 0 (AND) through 9 (Software) in declaration
 * order.
 */
namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    public enum ComponentDependencyType
    {
        AND,
        OR,
        CustomMessage,
        BIOSSetting,
        Device,
        DotNetFramework,
        BIOS,
        QFE,
        Softpaq,
        Software
    }
}
