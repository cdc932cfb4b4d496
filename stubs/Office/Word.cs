/*
 * Stands in for Word's automation object (ProgID Word.Application), called late-bound through
 * InvokeMember, so member names and casing are those of Word. It works on the same ODF model as
 * the UNO side (Document.cs): a Word form field is an ODF input field named by its description.
 * SaveAs writes an ODF package whatever the file name or format: the stand-in writes no .doc.
 * The File New dialog picks a template with FilePicker (OFFICE_PICK_FILE answers it in tests).
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace OfficeStandIn
{
    [ProgId("Word.Application")]
    public partial class WordApplication
    {
        public WordApplication() { Documents = new WordDocuments(this); Dialogs = new WordDialogs(this); }

        public WordDocuments Documents { get; }
        public WordDialogs Dialogs { get; }
        public bool Visible { get; set; }
        WordDocument active;

        public WordDocument ActiveDocument
        {
            get { if (active == null) throw new COMException("This command is not available because no document is open."); return active; }
            internal set { active = value; }
        }

        public WordSelection Selection { get { return new WordSelection(ActiveDocument.Doc.ViewCursor()); } }

        /// <summary>The in-process office has no window to bring forward or close.</summary>
        public void Activate() { }
        public void Quit() { }
    }

    public partial class WordDocuments
    {
        readonly WordApplication app;
        int made;
        internal WordDocuments(WordApplication app) { this.app = app; }

        public WordDocument Add() { return Add(null); }

        /// <summary>A new document, blank or from a template file; it becomes the active one.</summary>
        public WordDocument Add(object template)
        {
            string file = template as string;
            return app.ActiveDocument = new WordDocument(string.IsNullOrEmpty(file) ? new Document(false) : new Document(file), "Document" + ++made);
        }
    }

    public partial class WordDialogs
    {
        readonly WordApplication app;
        internal WordDialogs(WordApplication app) { this.app = app; }
        public WordDialog this[object index] { get { return new WordDialog(app); } }
    }

    /// <summary>Word's File New dialog (wdDialogFileNew), the only one the callers show.</summary>
    public partial class WordDialog
    {
        readonly WordApplication app;
        internal WordDialog(WordApplication app) { this.app = app; }

        /// <summary>-1 when the user picked a template (a new document from it is then active), 0 on cancel.</summary>
        public int Show()
        {
            string file = FilePicker.Pick("New", "", "Templates|*.dot;*.dotx;*.ott|All files|*.*", 1);
            if (file == null)
                return 0;
            app.Documents.Add(file);
            return -1;
        }
    }

    public partial class WordDocument
    {
        internal readonly Document Doc;
        internal WordDocument(Document doc, string name) { Doc = doc; Name = name; }

        public string Name { get; }
        public WordFormFields Formfields { get { return new WordFormFields(Doc); } }

        public void SaveAs(object fileName) { Doc.Store((string)fileName, true); }
        public void SaveAs(object fileName, object fileFormat) { Doc.Store((string)fileName, true); }
    }

    /// <summary>Item as a method; WordFormFields adds it as the default property, so both calls work.</summary>
    public partial class WordFormFieldsBase
    {
        internal readonly Document Doc;
        internal WordFormFieldsBase(Document doc) { Doc = doc; }

        /// <summary>By 1-based index or by name.</summary>
        public WordFormField Item(object index)
        {
            InputField[] fields = Doc.Fields().ToArray();
            InputField field = index is string
                ? fields.FirstOrDefault(f => (string)f.getPropertyValue("Hint").Value == (string)index)
                : Convert.ToInt32(index) >= 1 && Convert.ToInt32(index) <= fields.Length ? fields[Convert.ToInt32(index) - 1] : null;
            if (field == null)
                throw new COMException("The requested member of the collection does not exist.");
            return new WordFormField(field);
        }
    }

    public partial class WordFormFields : WordFormFieldsBase
    {
        internal WordFormFields(Document doc) : base(doc) { }

        public WordFormField this[object index] { get { return Item(index); } }
        public int Count { get { return Doc.Fields().Count(); } }

        /// <summary>A text form field (type 70, wdFieldFormTextInput) at the range.</summary>
        public WordFormField Add(object range, object type)
        {
            InputField field = (InputField)Doc.createInstance("com.sun.star.text.textfield.Input");
            ((WordRange)range).Range.Insert(field.Element);
            return new WordFormField(field);
        }
    }

    public partial class WordFormField
    {
        readonly InputField input;
        internal WordFormField(InputField input) { this.input = input; }

        public string Name
        {
            get { return (string)input.getPropertyValue("Hint").Value; }
            set { input.setPropertyValue("Hint", new global::uno.Any(value)); }
        }

        public WordRange Range { get { return new WordRange((TextRange)input.getAnchor()); } }
    }

    public partial class WordSelection
    {
        readonly TextRange range;
        internal WordSelection(TextRange range) { this.range = range; }
        public WordRange Range { get { return new WordRange(range); } }
    }

    /// <summary>Setting Text puts the text in place of what the range covers.</summary>
    public partial class WordRange
    {
        internal readonly TextRange Range;
        internal WordRange(TextRange range) { Range = range; }
        public string Text { set { Range.setString(value); } }
    }
}
