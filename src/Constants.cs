namespace WinMemoryCleaner
{
    public static class Constants
    {
        public static class App
        {
            public const string Name = "Talvorix System Booster";

            public static class Repository
            {
                /// <summary>
                /// Built once when the class initializes; a malformed string would throw at that
                /// point.
                /// </summary>
                public static readonly Uri Uri = new Uri("https://www.company.example/talvorix-system-booster");
            }
        }
    }
}
