// Test fixture: the shape of a type library import of MsDia.dll: a coclass interface, its coclass and a plain class.
namespace Fixture.Interop
{
    using System.Runtime.InteropServices;

    [ComImport, Guid("E6756135-1E65-4D17-8576-610761398C3C"), CoClass(typeof(DiaSourceClass))]
    public interface DiaSource
    {
    }

    [ComImport, Guid("E6756135-1E65-4D17-8576-610761398C3D"), TypeLibType(2), ClassInterface(ClassInterfaceType.None)]
    public class DiaSourceClass : DiaSource
    {
    }

    public class DiaHelper
    {
    }
}
