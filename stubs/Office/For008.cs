/*
 * Stands in for the office's view cursor as 008_PyramidOpenOfficeExtension needs it: the user's
 * visible cursor of a document window, which stays where it was put (gotoRange, as a click in a
 * table cell puts it) until it is moved again. It starts where Document.ViewCursor() says, at the
 * end of the text. Callers reach it through XTextViewCursorSupplier, which this implements.
 */
using unoidl.com.sun.star.text;

namespace OfficeStandIn
{
    partial class Controller
    {
        TextRange viewCursor;

        XTextViewCursor XTextViewCursorSupplier.getViewCursor()
        {
            return viewCursor ?? (viewCursor = doc.ViewCursor());
        }
    }
}
