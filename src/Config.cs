namespace VellaZa
{
    public static class Config
    {
        //*****************************************************************
        // فایل هایی که در autoUpdate.xml نمی آیند
        public static readonly string[] ExcludedFiles = { "autoUpdate.xml", "autoupdate.xml", "VellaZa.exe", "VellaZaUpdate.exe", "UPDATE" };

        //*****************************************************************
        // پوشه هایی که نه در autoUpdate.xml می آیند و نه در نسخه پشتیبان (AutoUpdate را خود برنامه پر می کند)
        public static readonly string[] ExcludedFolders = { "AutoUpdate" };
    }
}
