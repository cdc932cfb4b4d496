/*
 * Declares COM dispatch interfaces for the parts of Word's object model the program can reach: the
 * application, documents, dialogs, form fields, ranges, the selection and tables. Each interface
 * carries a Guid naming the Word interface it stands for. Because each is IDispatch-based, calls
 * go through the dispatch IDs given by DispId rather than a vtable, so those numbers must match
 * Word's. Only members declared here are reachable through these types, while MsWord reaches the
 * same kinds of members by name with InvokeMember. Object-valued members return other interfaces
 * in this namespace, so a caller walks from Application to Document to FormFields to FormField to
 * Range.
 */
namespace PyActivityDoc.Word.ver9 {
    using System.Runtime.InteropServices;

    /// <summary>
    /// The &apos;Application&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020970-0000-0000-C000-000000000046")]
    internal interface Application {
        
        // Methods:
        [DispId(129)]
        void Activate();

        // Properties:
        [DispId(3)]
        PyActivityDoc.Word.ver9.Document ActiveDocument {
            // Returns the document that has focus, which is the object MsWord reads after adding a
            // document or confirming the template dialog.
            get;
        }

        /// <summary>
        /// Collection used to add a blank or template-based document, or to open an existing file.
        /// </summary>
        [DispId(6)]
        PyActivityDoc.Word.ver9.Documents Documents {
            get;
        }

        /// <summary>
        /// Its Item takes a dialog number and returns a Dialog whose Show displays it modally and
        /// returns the user's choice as an int.
        /// </summary>
        [DispId(19)]
        PyActivityDoc.Word.ver9.Dialogs Dialogs {
            get;
        }

        [DispId(5)]
        PyActivityDoc.Word.ver9.Selection Selection {
            // Current selection in the active window, exposing Delete and its Range below.
            get;
        }

        /// <summary>
        /// Writable, so Word can be shown or hidden; MsWord sets it to true before filling.
        /// </summary>
        [DispId(23)]
        bool Visible {
            get;
			set;
		}
    }

 

    /// <summary>
    /// The &apos;Cell&apos; class interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("0002094E-0000-0000-C000-000000000046")]
    internal interface Cell {
        
        // Properties:
        [DispId(0)]
        PyActivityDoc.Word.ver9.Range Range {
            // DispId 0 makes Range the default member of a Cell, giving access to the cell's text.
            get;
        }
    }


    /// <summary>
    /// The &apos;Columns&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("0002094B-0000-0000-C000-000000000046")]
    internal interface Columns {
        
        // Properties:
        [DispId(2)]
        int Count {
            // Number of columns in the owning table.
            get;
        }
    }



    /// <summary>
    /// The &apos;Dialog&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("000209B8-0000-0000-C000-000000000046")]
    internal interface Dialog {
        
        // Methods:
        [DispId(336)]
        int Show();

        // Properties:
        string Name {
            // Name has no DispId, so the runtime resolves it by name through IDispatch each time
            // it is used.
            get;
			set;
		}
    }



    /// <summary>
    /// The &apos;Dialogs&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020910-0000-0000-C000-000000000046")]
    internal interface Dialogs {
        
        // Methods:
        [DispId(0)]
        PyActivityDoc.Word.ver9.Dialog Item(
			[In] int Index);
    }



    /// <summary>
    /// The &apos;Document&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("0002096B-0000-0000-C000-000000000046")]
    internal interface Document {
        
        // Methods:
        [DispId(113)]
        void Activate();
        
        /// <summary>
        /// All eleven arguments are VARIANTs passed by reference and none is marked Optional, so a
        /// caller must supply every one, even when only FileName and FileFormat matter.
        /// </summary>
        [DispId(102)]
        void SaveAs(
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object FileName, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object FileFormat, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object LockComments, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object Password, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object AddToRecentFiles, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object WritePassword, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object ReadOnlyRecommended, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object EmbedTrueTypeFonts, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object SaveNativePictureFormat, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object SaveFormsData, 
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object SaveAsAOCELetter);

        // Properties:
        [DispId(0)]
        string Name {
            get;
        }

        /// <summary>
        /// Form fields of this document, the collection MsWord walks to find D-prefixed fields.
        /// </summary>
        [DispId(21)]
        PyActivityDoc.Word.ver9.FormFields FormFields {
            get;
        }

        [DispId(6)]
        PyActivityDoc.Word.ver9.Tables Tables {
            get;
        }

        /// <summary>
        /// Folder part of where the document is stored.
        /// </summary>
        [DispId(3)]
        string Path {
            get;
        }

        /// <summary>
        /// Writable flag for whether Word considers the document unchanged since its last save.
        /// </summary>
        [DispId(40)]
        bool Saved {
            get;
			set;
		}
    }



	/// <summary>
	/// The &apos;Documents&apos; class interface type (dispatch interface) interface.
	/// </summary>
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("0002096C-0000-0000-C000-000000000046")]
	internal interface Documents {
        
		// Methods:
		[DispId(14)]
		PyActivityDoc.Word.ver9.Document Add(
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object Template, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object NewTemplate, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object DocumentType, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object Visible);
        

		/// <summary>
		/// FileName is the only required argument; the other eleven are Optional VARIANTs passed by
		/// reference, which Word treats as left out when not supplied.
		/// </summary>
		[DispId(15)]
		PyActivityDoc.Word.ver9.Document Open(
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object FileName, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object ConfirmConversions, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object ReadOnly, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object AddToRecentFiles, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object PasswordDocument, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object PasswordTemplate, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object Revert, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object WritePasswordDocument, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object WritePasswordTemplate, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object Format, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object Encoding, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object Visible);
        
        // Properties:
        [DispId(2)]
        int Count {
            get;
        }
    }



	/// <summary>
	/// The &apos;FormField&apos; class interface type (dispatch interface) interface.
	/// </summary>
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("00020928-0000-0000-C000-000000000046")]
	internal interface FormField {
        
		// Properties:
		[DispId(2)]
		string Name {
			// MsWord reads it to choose D-prefixed fields and later to fetch the same field again
			// by name.
			get;
		}

		/// <summary>
		/// Range covering the field's result, whose Text is what the user sees in the field.
		/// </summary>
		[DispId(17)]
		PyActivityDoc.Word.ver9.Range Range {
			get;
		}
	}



    /// <summary>
    /// The &apos;FormFields&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020929-0000-0000-C000-000000000046")]
    internal interface FormFields {
        
        // Methods:
        [DispId(0)]
        PyActivityDoc.Word.ver9.FormField Item(
			[In, Out, MarshalAs(UnmanagedType.Struct)] ref object Index);

        // Properties:
        [DispId(1)]
        int Count {
            // Count is the upper bound of MsWord's loop; Item above takes Index as a ref object,
            // so either a 1-based position or a field name can be passed, as MsWord does in its
            // two passes.
            get;
			set;
		}

    }



    /// <summary>
    /// The &apos;Range&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("0002095E-0000-0000-C000-000000000046")]
    internal interface Range {
        
        // Methods:
        [DispId(126)]
        bool InRange(
			PyActivityDoc.Word.ver9.Range Range);

        // Properties:
        [DispId(0)]
        string Text {
            // Text is the default member (DispId 0); setting it replaces the range's content,
            // which is how MsWord writes field values.
            get;
			set;
		}
    }
 


    /// <summary>
    /// The &apos;Row&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020950-0000-0000-C000-000000000046")]
    internal interface Row {
        
        // Methods:
        [DispId(200)]
        void Delete();
    }



    /// <summary>
    /// The &apos;Rows&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("0002094C-0000-0000-C000-000000000046")]
    internal interface Rows {
        
        // Methods:
        [DispId(100)]
        PyActivityDoc.Word.ver9.Row Add(
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object BeforeRow);
        
        /// <summary>
        /// Row positions start at 1, like the other Word collections used here.
        /// </summary>
        [DispId(0)]
        PyActivityDoc.Word.ver9.Row Item(
			int Index);
        
        // Properties:
        [DispId(2)]
        int Count {
            // Current number of rows, which changes after Add or Row.Delete.
            get;
        }
    }


    /// <summary>
    /// The &apos;Selection&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020975-0000-0000-C000-000000000046")]
    internal interface Selection {
        
        // Methods:
        [DispId(127)]
        int Delete(
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object Unit, 
			[In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object Count);

        // Properties:
        [DispId(400)]
        PyActivityDoc.Word.ver9.Range Range {
            // Range spanned by the current selection; Delete above takes an optional Unit and
            // Count and returns an int.
            get;
        }
    }



    /// <summary>
    /// The &apos;Table&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020951-0000-0000-C000-000000000046")]
    internal interface Table {
        
        // Methods:
        [DispId(17)]
        PyActivityDoc.Word.ver9.Cell Cell(
			int Row, 
			int Column);

        // Properties:
        [DispId(100)]
        PyActivityDoc.Word.ver9.Columns Columns {
            // Columns of this table, exposing only Count.
            get;
        }

        /// <summary>
        /// Rows of this table; Tables.Item below fetches a table by a 1-based index and Cell
        /// addresses one cell by row and column.
        /// </summary>
        [DispId(101)]
        PyActivityDoc.Word.ver9.Rows Rows {
            get;
        }
    }



    /// <summary>
    /// The &apos;Tables&apos; class interface type (dispatch interface) interface.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("0002094D-0000-0000-C000-000000000046")]
    internal interface Tables {
        
        // Methods:
        [DispId(0)]
        PyActivityDoc.Word.ver9.Table Item(
			int Index);
    }
}
