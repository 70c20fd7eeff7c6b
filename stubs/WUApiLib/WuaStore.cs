// Part of the stand-in for the Windows Update Agent API (WUApiLib): its state, the file wua.xml
// beside the executable, read and written at each call.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WUApiLib
{
    internal static class WuaStore
    {
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wua.xml");
        private static readonly object Gate = new object();

        public static XElement Load()
        {
            lock (Gate)
                return XDocument.Load(FilePath).Root;
        }

        public static void Change(Action<XElement> change)
        {
            lock (Gate)
            {
                var document = XDocument.Load(FilePath);
                change(document.Root);
                document.Save(FilePath);
            }
        }

        public static XElement Find(XElement root, Update update)
        {
            return root.Elements("update").Single(u => (string)u.Attribute("id") == update.Id);
        }
    }
}
