/*
 * Stands in for the .NET UNO bridge of LibreOffice/OpenOffice (cli_uretypes, cli_basetypes,
 * cli_cppuhelper): the runtime types uno.Any and uno.util.Bootstrap and the unoidl interfaces the
 * parts call, with only the members they call. The office behind them runs in this process
 * (Office.cs, Document.cs). Every type is partial, so a part may add a member it misses in a file
 * of its own beside this one.
 */
using System;

namespace uno
{
    public partial struct Any
    {
        public object Value { get; }
        public Any(object value) { Value = value; }
        public Any(bool value) { Value = value; }
        public Any(string value) { Value = value; }
        /// <summary>
        /// The type argument is dropped in this stub, and the struct has no Type member at all; the
        /// bridge's uno.Any keeps that type beside the value and reports it through its Type
        /// property.
        /// </summary>
        public Any(Type type, object value) { Value = value; }
    }
}

namespace uno.util
{
    public static partial class Bootstrap
    {
        /// <summary>
        /// In this stub, bootstrap does not start or connect to a separate office process as the
        /// bridge's bootstrap does. It returns the context of the office that runs in this process.
        /// </summary>
        public static unoidl.com.sun.star.uno.XComponentContext bootstrap() { return OfficeStandIn.Office.Context; }
        /// <summary>
        /// Both bootstrap methods return the same in-process context here.
        /// </summary>
        public static unoidl.com.sun.star.uno.XComponentContext defaultBootstrap_InitialComponentContext() { return OfficeStandIn.Office.Context; }
    }
}

namespace unoidl.com.sun.star.uno
{
    public partial class Exception : System.Exception
    {
        public Exception() { }
        /// <summary>
        /// The bridge's exception also carries a Context object given with the message; this stub
        /// keeps only the message.
        /// </summary>
        public Exception(string message) : base(message) { }
    }
    public partial interface XComponentContext { lang.XMultiComponentFactory getServiceManager(); }
}

namespace unoidl.com.sun.star.lang
{
    public partial interface XComponent { }
    public partial interface XMultiServiceFactory { object createInstance(string service); }
    public partial interface XMultiComponentFactory { object createInstanceWithContext(string service, uno.XComponentContext context); }
    public partial interface XServiceInfo { bool supportsService(string service); }
}

namespace unoidl.com.sun.star.beans
{
    public partial class PropertyValue
    {
        public string Name;
        public global::uno.Any Value;
    }
    public partial class Property
    {
        public string Name;
        public Type Type;
        public short Attributes;
    }
    public partial interface XPropertySet
    {
        global::uno.Any getPropertyValue(string name);
        void setPropertyValue(string name, global::uno.Any value);
        XPropertySetInfo getPropertySetInfo();
    }
    public partial interface XPropertySetInfo { Property[] getProperties(); }
}

namespace unoidl.com.sun.star.awt
{
    public partial class Size
    {
        public int Width, Height;
        public Size() { }
        public Size(int width, int height) { Width = width; Height = height; }
    }
}

namespace unoidl.com.sun.star.bridge
{
    public partial interface XUnoUrlResolver { object resolve(string url); }
}

namespace unoidl.com.sun.star.frame
{
    public partial interface XComponentLoader
    {
        lang.XComponent loadComponentFromURL(string url, string target, int flags, beans.PropertyValue[] args);
    }
    public partial interface XDesktop { lang.XComponent getCurrentComponent(); }
    public partial interface XModel : lang.XComponent { XController getCurrentController(); }
    public partial interface XController { XFrame getFrame(); }
    public partial interface XFrame { void activate(); }
    public partial interface XStorable { void storeAsURL(string url, beans.PropertyValue[] args); }
}

namespace unoidl.com.sun.star.container
{
    public partial interface XNameAccess
    {
        string[] getElementNames();
        global::uno.Any getByName(string name);
        bool hasByName(string name);
    }
    public partial interface XNameContainer : XNameAccess { void insertByName(string name, global::uno.Any element); }
    public partial interface XIndexAccess { int getCount(); }
    public partial interface XEnumerationAccess { XEnumeration createEnumeration(); }
    public partial interface XEnumeration
    {
        bool hasMoreElements();
        global::uno.Any nextElement();
    }
}

namespace unoidl.com.sun.star.table
{
    public partial interface XCell { }
    public partial interface XCellRange { XCell getCellByPosition(int column, int row); }
    public partial interface XTableRows : container.XIndexAccess
    {
        void insertByIndex(int index, int count);
        void removeByIndex(int index, int count);
    }
    public partial interface XTableColumns : container.XIndexAccess { }
}

namespace unoidl.com.sun.star.text
{
    public enum TextContentAnchorType { AT_PARAGRAPH, AS_CHARACTER, AT_PAGE, AT_FRAME, AT_CHARACTER }
    public partial interface XTextRange
    {
        XTextRange getStart();
        void setString(string text);
    }
    public partial interface XTextCursor : XTextRange { void gotoRange(XTextRange range, bool expand); }
    public partial interface XTextViewCursor : XTextCursor { }
    public partial interface XSimpleText : XTextRange { XTextCursor createTextCursor(); }
    public partial interface XText : XSimpleText { void insertTextContent(XTextRange range, XTextContent content, bool absorb); }
    public partial interface XTextContent { XTextRange getAnchor(); }
    public partial interface XTextField : XTextContent { }
    public partial interface XTextDocument : frame.XModel { XText getText(); }
    public partial interface XTextFieldsSupplier
    {
        container.XEnumerationAccess getTextFields();
        container.XNameAccess getTextFieldMasters();
    }
    public partial interface XTextTablesSupplier { container.XNameAccess getTextTables(); }
    public partial interface XTextTable
    {
        string[] getCellNames();
        table.XTableColumns getColumns();
        table.XTableRows getRows();
    }
    public partial interface XTextViewCursorSupplier { XTextViewCursor getViewCursor(); }
}

namespace unoidl.com.sun.star.ui.dialogs
{
    public partial interface XExecutableDialog
    {
        void setTitle(string title);
        short execute();
    }
    public partial interface XFilePicker : XExecutableDialog
    {
        void setMultiSelectionMode(bool multi);
        void setDisplayDirectory(string url);
        string[] getFiles();
    }
    public partial interface XFilterManager
    {
        void appendFilter(string title, string filter);
        void setCurrentFilter(string title);
    }
}

// Namespaces the parts name in `using` lines but take no type from; a namespace exists for the
// compiler only with a type in it.
namespace unoidl.com.sun.star.ui { partial class NamespaceMarker { } }
namespace unoidl.com.sun.star.util { partial class NamespaceMarker { } }
namespace unoidl.com.sun.star.script { partial class NamespaceMarker { } }
namespace unoidl.com.sun.star.awt.tree { partial class NamespaceMarker { } }
namespace unoidl.com.sun.star.connection { partial class NamespaceMarker { } }
namespace unoidl.com.sun.star.drawing { partial class NamespaceMarker { } }
namespace unoidl.com.sun.star.presentation { partial class NamespaceMarker { } }
namespace unoidl.com.sun.star.accessibility { partial class NamespaceMarker { } }
namespace unoidl.com.sun.star.style { partial class NamespaceMarker { } }
namespace unoidl.com.sun.star.document { partial class NamespaceMarker { } }
