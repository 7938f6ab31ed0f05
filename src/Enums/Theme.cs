namespace WinMemoryCleaner.Enums
{
    /// <summary>
    /// Dark is the zero value, so default(Theme) is Dark.
    /// </summary>
    public enum Theme
    {
        Dark,
        Light
    }
}
