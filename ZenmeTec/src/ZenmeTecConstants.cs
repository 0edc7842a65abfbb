namespace ZenmeTec
{
    /// <summary>
    /// Constants shared by the middleware.
    /// </summary>
    public static class ZenmeTecConstants
    {
        public const string localHostIP = "127.0.0.1";
    }
}
