namespace CoreLib.Net
{
    /// <summary>
    /// A setting object that stands for one whole number; the settings tree shows it as a single
    /// Int32 setting instead of walking its members.
    /// </summary>
    public class JsonSetting
    {
        public int Value { get; set; }
    }
}
