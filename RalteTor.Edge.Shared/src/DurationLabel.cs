namespace RalteTor.Edge.Shared
{
    /// <summary>
    /// Dakika değerini "45 dk (0:45 saat)" / "120 dk (2:00 saat)" gibi hem dakika hem saat:dk olarak gösterir.
    /// Böylece operatör "2:00" yazıp kayıt eden olsa bile ne girdiğini hemen görür.
    /// </summary>
    public static class DurationLabel
    {
        public static string Format(int minutes)
        {
            // Zero and negative values both give "0 dk" and never a negative clock time.
            if (minutes <= 0) return "0 dk";
            // Example: 125 gives "125 dk (2:05 saat)"; the hours are not capped, so 1500 gives
            // "25:00".
            return $"{minutes} dk ({minutes / 60}:{minutes % 60:00} saat)";
        }
    }
}
