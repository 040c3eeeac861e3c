namespace IxraRia.Common.Telemetry
{
    /// <summary>Имя вендора для телеметрии.</summary>
    public static class VendorIdentity
    {
        /// <summary>Запасное имя вендора.</summary>
        public const string Default = "LanneTec";

        /// <summary>Возвращает переданное имя вендора, а если оно пустое — запасное имя.</summary>
        public static string Resolve(string? vendor) => string.IsNullOrWhiteSpace(vendor) ? Default : vendor;
    }
}
