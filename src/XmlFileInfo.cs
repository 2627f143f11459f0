using System;

namespace VellaZa
{
    // یک فایل در autoUpdate.xml: مسیر نسبی، زمان تغییر و اندازه
    public class XmlFileInfo
    {
        public string Path { get; set; }
        public DateTime DateModified { get; set; }
        public long Size { get; set; }
    }
}
