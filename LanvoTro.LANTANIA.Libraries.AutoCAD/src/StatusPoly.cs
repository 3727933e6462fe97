namespace LanvoTro.LANTANIA.Libraries.AutoCAD
{
    /// <summary>
    /// Result of tracing a lot label. Failed is 0, so a default BoundaryResult and a saved status
    /// that does not parse both mean "trace again".
    /// </summary>
    public enum StatusPoly
    {
        Failed,
        Succeed
    }
}
