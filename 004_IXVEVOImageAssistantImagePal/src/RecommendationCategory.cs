namespace IXVEVO.ImageAssistant.ImagePal
{
    /// <summary>
    /// Category of a recommendation. None must stay 0: it is the default of an unmatched CVA category.
    /// </summary>
    public enum RecommendationCategory
    {
        None = 0,
        Drivers,
        DPBDrivers,
        NonDPBDrivers,
        DriverPack,
        WinPEDriverPack,
        Software,
        Firmware,
        BIOS,
        BIOSSettings,
        BIOSPassword,
        TPM,
        TPMPrep,
        QFEs,
        Accessories
    }
}
