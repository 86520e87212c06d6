namespace ClientSetup.WPF
{
    /// <summary>
    /// Possible installer states.
    /// </summary>
    public enum GuiState
    {
        /// <summary>
        /// Prepare is 0, so it is the default of an unset field.
        /// </summary>
        Prepare,
        ModuleSelection,
        Install,
        Finished
    }
}
