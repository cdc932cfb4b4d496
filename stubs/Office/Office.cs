/*
 * Stands in for a running LibreOffice/OpenOffice process as the UNO bridge reaches it: its
 * component context, service manager, Desktop (loads documents, knows the current one), path
 * settings and the URL resolver (resolving a pipe or socket URL gives this same in-process office,
 * as a running office would). Install() writes the registry keys an office installation writes and
 * the parts read to find it (into Mono's registry under ~/.mono/registry); run it once before a
 * part, e.g.: csharp -r:stubs/Office/bin/Debug/net48/Office.dll -e 'OfficeStandIn.Office.Install();'
 */
using System;
using System.IO;
using Microsoft.Win32;
using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.bridge;
using unoidl.com.sun.star.frame;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.uno;

namespace OfficeStandIn
{
    public static partial class Office
    {
        internal static readonly ServiceManager Manager = new ServiceManager();
        internal static readonly ComponentContext Context = new ComponentContext();
        internal static readonly Desktop TheDesktop = new Desktop();

        public static void Install()
        {
            string dir = Path.GetDirectoryName(typeof(Office).Assembly.Location) + Path.DirectorySeparatorChar;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\OpenOffice.org\UNO\InstallPath"))
                key.SetValue("OpenOffice.org 3.4", dir);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\OpenOffice.org\Layers\URE\1"))
                key.SetValue("UREINSTALLLOCATION", dir);
        }

        /// <summary>A file URL's path; the extra slash of "file:///" + "/tmp/a" is tolerated.</summary>
        internal static string PathOfUrl(string url)
        {
            string path = url.StartsWith("file://") ? url.Substring(7) : url;
            while (path.StartsWith("//"))
                path = path.Substring(1);
            return path;
        }

        internal static string UrlOfPath(string path)
        {
            return "file://" + Path.GetFullPath(path);
        }
    }

    partial class ComponentContext : XComponentContext
    {
        public XMultiComponentFactory getServiceManager() { return Office.Manager; }
    }

    partial class ServiceManager : XMultiComponentFactory, XMultiServiceFactory
    {
        public object createInstanceWithContext(string service, XComponentContext context) { return createInstance(service); }

        public object createInstance(string service)
        {
            switch (service)
            {
                case "com.sun.star.frame.Desktop": return Office.TheDesktop;
                case "com.sun.star.util.PathSettings": return new PathSettings();
                case "com.sun.star.ui.dialogs.OfficeFilePicker": return new OfficeFilePicker();
                case "com.sun.star.bridge.UnoUrlResolver": return new UnoUrlResolver();
                default: return null;
            }
        }
    }

    partial class UnoUrlResolver : XUnoUrlResolver
    {
        public object resolve(string url)
        {
            if (url.EndsWith("StarOffice.ComponentContext")) return Office.Context;
            if (url.EndsWith("StarOffice.ServiceManager")) return Office.Manager;
            throw new unoidl.com.sun.star.uno.Exception("Cannot resolve " + url);
        }
    }

    partial class Desktop : XComponentLoader, XDesktop
    {
        Document current;

        public XComponent getCurrentComponent() { return current; }

        /// <summary>
        /// Opens an ODF file (a template opens as a new untitled document) or, for
        /// private:factory/swriter and private:factory/scalc, a blank Writer or Calc document.
        /// </summary>
        public XComponent loadComponentFromURL(string url, string target, int flags, PropertyValue[] args)
        {
            if (url == "private:factory/swriter") return current = new Document(false);
            if (url == "private:factory/scalc") return current = new Document(true);
            string path = Office.PathOfUrl(url);
            if (!File.Exists(path))
                throw new unoidl.com.sun.star.uno.Exception("URL seems to be an unsupported one: " + url);
            return current = new Document(path);
        }
    }

    /// <summary>The user's template folder, as a URL, is where the office's own templates go.</summary>
    partial class PathSettings : PropertyObject
    {
        protected override string[] Names { get { return new[] { "Template_writable" }; } }

        protected override object Get(string name)
        {
            return Office.UrlOfPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Office", "template"));
        }
    }

    /// <summary>Properties by name, as the XPropertySet of every object here that has some.</summary>
    public abstract partial class PropertyObject : XPropertySet, XPropertySetInfo
    {
        protected abstract string[] Names { get; }
        protected abstract object Get(string name);
        protected virtual void Set(string name, object value) { throw new unoidl.com.sun.star.uno.Exception("Property is read-only: " + name); }

        public global::uno.Any getPropertyValue(string name)
        {
            if (Array.IndexOf(Names, name) < 0) throw new unoidl.com.sun.star.uno.Exception("Unknown property: " + name);
            return new global::uno.Any(Get(name));
        }

        public void setPropertyValue(string name, global::uno.Any value)
        {
            if (Array.IndexOf(Names, name) < 0) throw new unoidl.com.sun.star.uno.Exception("Unknown property: " + name);
            Set(name, value.Value);
        }

        public XPropertySetInfo getPropertySetInfo() { return this; }

        public Property[] getProperties()
        {
            return Array.ConvertAll(Names, n => { object v = Get(n); return new Property { Name = n, Type = v == null ? typeof(object) : v.GetType() }; });
        }
    }
}
