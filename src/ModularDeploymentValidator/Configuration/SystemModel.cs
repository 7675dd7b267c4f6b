namespace ModularDeploymentValidator.Configuration
{
    /// <summary>
    /// Product lines. ConvertModelID searches a model string for these names in this order.
    /// </summary>
    public enum SystemModel
    {
        Unknown,
        TorritixChromebooks,
        TorritixLaptops,
        TorritixDesktops,
        TorritixProLaptops,
        TorritixProDesktops,
        TorritixProMaxLaptops,
        TorritixProMaxDesktops,
        TorritixProRuggedLaptops,
        OptiPlex,
        Precision
    }

    /// <summary>
    /// The processor architecture named by the first word of the processor's caption.
    /// </summary>
    public enum ProcessorIdentifierType
    {
        Unknown,
        Intel64,
        AMD64
    }
}
