/*
 * Wraps one XmlDocument with a cursor, the current element, so that COM clients can read, build
 * and edit XML through plain method calls instead of holding node references. Navigation methods
 * move the cursor. Creation methods add nodes under or beside it and record the newest element so
 * MoveToLastCreated can jump to it. Named marks and a stack save positions for later. Most failing
 * operations store the exception, return false, null or an empty string, and leave ErrorMessage
 * and the ErrorLine properties to report it. SOAP helpers wrap or unwrap the document in an
 * envelope, post it over HTTP and return the parsed reply as a new XmlObject.
 */
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Xml.XPath;
using System;
using System.Reflection;

namespace Pyramid
{
  /// <summary>
  /// The fixed Guid gives COM clients a stable class identity across builds, and ComVisible exposes
  /// the public members to them.
  /// </summary>
  [Guid("06F39EA7-00E7-436A-9165-803D1A8C337D")]
  [ComVisible(true)]
  public class XmlObject
  {
    /// <summary>
    /// Nodes belong to the document that created them, so every element, attribute and fragment is
    /// created through this doc, and Clear replaces it wholesale.
    /// </summary>
    XmlDocument doc = new XmlDocument();
    /// <summary>
    /// The cursor is null after construction, Clear, Load and LoadXml, so callers must position it,
    /// for example with MoveToRoot. Move and Append methods return false when it is null, but Text,
    /// Name, the attribute members and CurrentXml dereference it directly and throw instead.
    /// </summary>
    XmlElement current;
    /// <summary>
    /// Set by SetRoot and the element-creating Append, Prepend and Insert methods. It is not set by
    /// AppendChildXml, AppendProcessingInstruction or AppendCDataSection.
    /// </summary>
    XmlElement lastCreated;
    /// <summary>
    /// Marks hold element references, not paths, so a marked element is found again even after
    /// siblings are added or removed around it.
    /// </summary>
    Dictionary<string, XmlElement> marks = new Dictionary<string, XmlElement>();
    /// <summary>
    /// Holds saved cursor positions for Push, Pop and Peek, and a null cursor can be pushed like
    /// any other.
    /// </summary>
    Stack<XmlElement> stack = new Stack<XmlElement>();
    /// <summary>
    /// Filled by the Unwrap methods and read by SOAPHeaderFromUnwrap, and Clear does not reset it.
    /// </summary>
    XmlElement soapHeader;
    /// <summary>
    /// Kept until the next failure or Clear, because successful calls never reset it, so a stale
    /// error can still be reported after later successes.
    /// </summary>
    Exception lastException;
    
    /// <summary>
    /// Built up by ValidationEventHandler as one CRLF-terminated line per error or warning, and
    /// reset at the start of Validate and AddSchema.
    /// </summary>
    public string ValidationMessages = "";

    public XmlObject()
    {
    }

    public void Clear()
    {
        // A fresh document also drops any schemas registered through AddSchema, since the schema
        // set belongs to the document.
        doc = new XmlDocument();
        current = null;
        lastCreated = null;
        marks.Clear();
        stack.Clear();
        lastException = null;
    }

    public string AssemblyInformation
    {
        get{
            return "FullName: "+GetType().Assembly.FullName+"\r\nLocation: "+GetType().Assembly.Location
                +"\r\nTimestamp: "+RetrieveLinkerTimestamp().ToLocalTime();
        }
    }
    /// <summary>
    /// Reads the link time from the PE header of the running assembly. The 32-bit value at offset
    /// 60 locates the PE signature, and 8 bytes past it, after the 4-byte signature and two 2-byte
    /// fields, lies the TimeDateStamp in seconds since 1970. Any exception, including an offset
    /// beyond the 2048 bytes read, yields default(DateTime).
    /// </summary>
    private static DateTime RetrieveLinkerTimestamp()
    {
        try{
        string filePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        const int c_PeHeaderOffset = 60;
        const int c_LinkerTimestampOffset = 8;
        byte[] b = new byte[2048];
        using (System.IO.Stream s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
        {
                s.Read(b, 0, 2048);
        }
        int i = BitConverter.ToInt32(b, c_PeHeaderOffset);
        int secondsSince1970 = BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
        // The result has Kind Unspecified, which ToLocalTime in AssemblyInformation treats as UTC
        // before shifting it to local time.
        DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
        dt = dt.AddSeconds(secondsSince1970);
        return dt;
        }catch{ return new DateTime(); }
    }

    public bool Load(string filename)
    {
        // Clearing first means a failed load leaves an empty document and no cursor instead of the
        // previous content.
        Clear();
        try
        {
            doc.Load(filename);
        }
        catch (Exception e)
        {
            lastException = e;
            return false;
        }
        return true;
    }

    public bool LoadXml(string xml)
    {
        Clear();
        try
        {
            doc.LoadXml(xml);
        }
        catch (Exception e)
        {
            lastException = e;
            return false;
        }
        return true;
    }

    public bool Save(string filename, string encoding)
    {
        try
        {
            // A null or empty name falls back to UTF-8, while an unknown name makes
            // Encoding.GetEncoding throw, which is caught so the method returns false.
            if (string.IsNullOrEmpty(encoding))
                encoding = "utf-8";
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = Encoding.GetEncoding(encoding);
            using (XmlWriter writer = XmlWriter.Create(filename, settings))
            {
                doc.Save(writer);
            }
        }
        catch (Exception e)
        {
            lastException = e;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Loads the stylesheet on every call and runs it with no argument list. StreamWriter
    /// overwrites any existing output file.
    /// </summary>
    public bool Transform(string stylesheetUri, string outputFileName)
    {
        try
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(stylesheetUri);
            using (StreamWriter sw = new StreamWriter(outputFileName))
            {
                xslt.Transform(doc, null, sw);
            }
        }
        catch (Exception e)
        {
            lastException = e;
            return false;
        }
        return true;
    }

    public string CurrentXml { get { return current.OuterXml; } }

    public string DocumentXml {
        get {
            // Saving through a Latin-1 writer makes the serialized declaration name that encoding.
            // Latin-1 has no byte order mark, so the returned string starts directly with the
            // markup.
            Encoding isoLatin1Encoding = Encoding.GetEncoding("iso-8859-1");
            using (MemoryStream ms = new MemoryStream()) {
                using (StreamWriter sw = new StreamWriter(ms, isoLatin1Encoding)) {
                doc.Save(sw);
                sw.Flush();
                // GetBuffer can be longer than the written data, so ms.Length bounds the decode.
                return isoLatin1Encoding.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }
    }

    public void AppendDocumentProcessingInstruction(string target, string data) {
        XmlProcessingInstruction pi = doc.CreateProcessingInstruction(target, data);
        // Appends at document level, so the instruction lands after the root element if one
        // already exists.
        doc.AppendChild(pi);
    }

    /// <summary>
    /// Validates against the schemas registered with AddSchema, with results collected through
    /// ValidationEventHandler.
    /// </summary>
    public bool Validate()
    {
        try {
            ValidationMessages = "";
            doc.Validate(new ValidationEventHandler(ValidationEventHandler));
            // Warnings also add text, so the result is true only when neither errors nor warnings
            // were reported.
            return ValidationMessages == "";
        }
        catch (Exception e)
        {
            lastException = e;
            ValidationMessages = "Undantag: " + e.Message + " (Se även ErrorMessage.)";
            return false;
        }
    }

    private void ValidationEventHandler(object sender, ValidationEventArgs e)
    {
        // Each severity gets its own prefix on a CRLF-terminated line, so several problems read as
        // separate lines.
        switch (e.Severity)
        {
            case XmlSeverityType.Error:
                ValidationMessages += "Fel: "+e.Message+"\r\n";
                break;
            case XmlSeverityType.Warning:
                ValidationMessages += "Varning: "+e.Message+"\r\n";
                break;
        }
    }

    public bool AddSchema(string schemaUri)
    {
        try {
            ValidationMessages = "";
            // Removing the handler before adding it keeps repeated AddSchema calls from
            // subscribing it twice. Two delegates over the same method and instance compare equal,
            // so the removal matches.
            doc.Schemas.ValidationEventHandler -= new ValidationEventHandler(ValidationEventHandler);
            doc.Schemas.ValidationEventHandler += new ValidationEventHandler(ValidationEventHandler);
            // A null target namespace lets the schema's own targetNamespace be used. Problems
            // while loading the schema reach ValidationMessages through the handler just
            // subscribed.
            XmlSchema s = doc.Schemas.Add(null, schemaUri);
            return s != null;
        }
        catch (Exception e)
        {
            lastException = e;
            ValidationMessages = "Undantag: "+e.Message+" (Se även ErrorMessage.)";
            return false;
        }
    }

    public void MoveToLastCreated()
    {
        // If nothing has been created since Clear, lastCreated is null and the cursor is cleared.
        current = lastCreated;
    }

    /// <summary>
    /// Counts only element children, zero-based, skipping text, comments and other nodes. For
    /// &lt;a&gt;x&lt;b/&gt;&lt;!--c--&gt;&lt;d/&gt;&lt;/a&gt;, index 1 is d. Negative or too-large
    /// indexes yield null.
    /// </summary>
    XmlElement GetChild(int index)
    {
        if (current == null) return null;
        int i = 0;
        foreach (XmlNode node in current) {
            if (node is XmlElement) {
                if (i == index) return (XmlElement) node;
                i++;
            }
        }
        return null;
    }

    public bool MoveToChild(string name)
    {
        if (current == null) return false;
        // QName:'ens probleme! Både komplett namn och lokalt namn funkar.
        foreach (XmlNode node in current)
        {
            if (node is XmlElement)
            {
                XmlElement element = (XmlElement)node;
                // A name containing a colon is compared with the qualified name as written, for
                // example "p:item" matches only the prefix p. A plain "item" matches the local
                // name under any prefix or namespace. The first match in document order wins.
                string elementName = name.Contains(":") ? element.Name : element.LocalName;
                if (elementName == name)
                {
                    current = element;
                    return true;
                }
            }
        }
        return false;
    }

    public bool MoveToNextNamedSibling(string name)
    {
        if (current == null) return false;
        // Searching starts after the cursor, so the current element itself never matches, and the
        // cursor stays put when nothing matches.
        XmlNode node = current.NextSibling;
          // QName:'ens probleme! Både komplett namn och lokalt namn funkar.
        while (node != null)
        {
            if (node is XmlElement)
            {
                XmlElement element = (XmlElement)node;
                string elementName = name.Contains(":") ? element.Name : element.LocalName;
                if (elementName == name)
                {
                    current = element;
                    return true;
                }
            }
            node = node.NextSibling;
        }
        return false;
    }

    public int ChildrenCount
    {
        get
        {
            // Returns -1 rather than 0 without a cursor, so "no position" can be told apart from
            // "no element children".
            if (current == null) return -1;
            int n = 0;
            foreach (XmlNode node in current)
            {
                if (node is XmlElement) n++;
            }
            return n;
        }
    }

    public bool MoveToFirstChild()
    {
        if (current == null) return false;
        foreach (XmlNode node in current)
        {
            if (node is XmlElement)
            {
                current = (XmlElement)node;
                return true;
            }
        }
        return false;
    }

    public bool MoveToLastChild()
    {
        if (current == null) return false;
        // Walks backward from the last child node to skip trailing text or comments and land on
        // the last element.
        XmlNode node = current.LastChild;
        while (node != null)
        {
            if (node is XmlElement)
            {
                current = (XmlElement)node;
                return true;
            }
            node = node.PreviousSibling;
        }
        return false;
    }

    public bool MoveToNextSibling()
    {
        if (current == null) return false;
        XmlNode node = current.NextSibling;
        while (node != null)
        {
            if (node is XmlElement)
            {
                current = (XmlElement)node;
                return true;
            }
            node = node.NextSibling;
        }
        return false;
    }

    public bool MoveToPreviousSibling()
    {
        if (current == null) return false;
        XmlNode node = current.PreviousSibling;
        while (node != null)
        {
            if (node is XmlElement)
            {
                current = (XmlElement)node;
                return true;
            }
            node = node.PreviousSibling;
        }
        return false;
    }

    public bool MoveToParent()
    {
        if (current == null) return false;
        // The root's parent is the XmlDocument, not an XmlElement, so moving up from the root
        // leaves no current element and returns false.
        current = current.ParentNode as XmlElement;
        return current != null;
    }

    public bool MoveToRoot()
    {
      // Returns false and clears the cursor when the document has no root.
      current = doc.DocumentElement;
      return current != null;
    }

    public bool HasChildElements { get { return ChildrenCount != 0; } }

    // Har positionerad fil denna nod ett närmast efterföljande syskon?
    // Noden kan innehålla godtyckligt innehåll; inte bara ett element.
    public bool HasNextSibling { get { return current != null && current.NextSibling != null; } }

    // Har positionerad fil denna nod ett närmast föregående syskon?
    // Noden kan innehålla godtyckligt innehåll; inte bara ett element.
    public bool HasPreviousSibling { get { return current != null && current.PreviousSibling != null; } }

    // Har filen överhuvudtaget ett rotelement?
    public bool HasRoot { get { return doc.DocumentElement != null; } }

    public void SetMark(string name)
    {
        if (current == null) return;
        // Removing first lets an existing mark of the same name be overwritten instead of throwing
        // on a duplicate key. Without a cursor the old mark is kept.
        marks.Remove(name);
        marks.Add(name, current);
    }

    public bool MoveToMark(string name)
    {
        try
        {
            // An unknown name clears the cursor and returns false. A null name throws
            // ArgumentNullException, which this catch does not handle.
            current = marks[name];
        }
        catch (KeyNotFoundException e)
        {
            lastException = e;
            current = null;
            return false;
        }
        return true;
    }

    public void Push()
    {
        stack.Push(current);
    }

    public bool Pop()
    {
        try {
        // Popping an empty stack clears the cursor and returns false.
        current = stack.Pop();
        } catch (InvalidOperationException e) {
            lastException = e;
            current = null;
            return false;
            }
        return true;
    }

    public bool Peek()
    {
        try {
        // Works like Pop but leaves the entry on the stack, so the same position can be restored
        // repeatedly.
        current = stack.Peek();
        } catch (InvalidOperationException e) {
            lastException = e;
            current = null;
            return false;
            }
        return true;
    }

  public bool SelectSingleElement(string xpath, string prefix)
  {
    if (current == null) return false;
    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
    // Binds the caller's prefix to the cursor's namespace URI, so a path such as "p:a/p:b" can
    // address elements in that namespace. The path is evaluated relative to the cursor.
    nsmgr.AddNamespace(prefix, current.NamespaceURI);
    // A match that is not an element, such as an attribute or text node, counts as no match and
    // the cursor stays where it was. Invalid XPath syntax throws to the caller.
    XmlElement el = current.SelectSingleNode(xpath, nsmgr) as XmlElement;
    if (el != null)
    {
      current = el;
      return true;
    }

    return false;
  }

  // Kastar undantag, vid felaktigt namn.
  public void SetRoot(string name, string rootNamespaceURI)
  {
    // A name with a colon yields a prefixed root in the given namespace. Replacing an existing
    // root discards its whole tree.
    lastCreated = doc.CreateElement(name, rootNamespaceURI);
    if (doc.DocumentElement == null)
    {
      doc.AppendChild(lastCreated);
    }
    else
    {
      doc.ReplaceChild(lastCreated, doc.DocumentElement);
    }
    current = lastCreated;
  }

    public bool AppendChild(string name, string text)
    {
        if (current == null) return false ;
        // The new element takes the cursor's namespace URI, so children of an element in a default
        // namespace stay in that namespace. InnerText escapes markup characters in text.
        lastCreated = doc.CreateElement(name, current.NamespaceURI);
        lastCreated.InnerText = text;
        current.AppendChild(lastCreated);
        return true;
    }

    public bool AppendChildWithNamespace(string name, string namespaceURI, string text)
    {
      if (current == null) return false ;
      // An empty namespace URI gives an element in no namespace, even under a namespaced parent.
      lastCreated = doc.CreateElement(name, namespaceURI);
      lastCreated.InnerText = text;
      current.AppendChild(lastCreated);
      return true;
    }

    public bool AppendChildXml(string xml)
    {
        try
        {
            if (current == null) throw new Exception("Det finns inget aktuellt element.");
            // XML-suffixet i metoden anspelar på engelskans XML Fragment (XML-fragment).
            // CreateDocumentFragment och InnerXml skapar rimligen absolut rena XML-fragment.
            // http://www.w3.org/TR/xml#sec-well-formed: "XML documents and entities must be well-formed."
            XmlDocumentFragment df = doc.CreateDocumentFragment();
            // The fragment may hold several top-level nodes, which are all appended in order.
            // Malformed XML throws here and is recorded, and the result is false.
            df.InnerXml = xml;
            current.AppendChild(df);
        }
        catch (Exception e)
        {
            lastException = e;
            return false;
        }
        return true;
    }

    public bool PrependChild(string name, string text)
    {
        if (current == null) return false;
        lastCreated = doc.CreateElement(name, current.NamespaceURI);
        lastCreated.InnerText = text;
        // Inserted as the very first child node, ahead of any leading text or comments.
        current.PrependChild(lastCreated);
        return true;
    }

    public bool InsertBeforeChild(int child, string name, string text)
    {
        if (current == null) return false;
        // Uses the same element-only index as GetChild, so for <a>x<b/></a>, index 0 refers to b.
        // The new element goes between x and b.
        XmlElement el = GetChild(child);
        if (el == null) return false;
        lastCreated = doc.CreateElement(name, current.NamespaceURI);
        lastCreated.InnerText = text;
        current.InsertBefore(lastCreated, el);
        return true;
    }

    public bool InsertAfterChild(int child, string name, string text)
    {
        if (current == null) return false;
        XmlElement el = GetChild(child);
        if (el == null) return false;
        lastCreated = doc.CreateElement(name, current.NamespaceURI);
        lastCreated.InnerText = text;
        current.InsertAfter(lastCreated, el);
        return true;
    }

    public bool InsertBeforeCurrent(string name, string text)
    {
        // The root is refused because a document may have only one root element, so nothing can be
        // placed beside it. New siblings take the parent's namespace URI.
        if (current == null || current == doc.DocumentElement) return false;
        lastCreated = doc.CreateElement(name, current.ParentNode.NamespaceURI);
        lastCreated.InnerText = text;
        current.ParentNode.InsertBefore(lastCreated, current);
        return true;
    }

    public bool InsertAfterCurrent(string name, string text)
    {
        if (current == null || current == doc.DocumentElement) return false;
        lastCreated = doc.CreateElement(name, current.ParentNode.NamespaceURI);
        lastCreated.InnerText = text;
        current.ParentNode.InsertAfter(lastCreated, current);
        return true;
    }

    /// <summary>
    /// Tar bort alla barn för den aktuella noden. Om det inte finns någon aktuell nod händer inget.
    /// Den aktuella noden behålls. Om den aktuella noden ska raderas behövs metoden DeleteCurrent.
    /// </summary>
    public void RemoveAll()
    {
        // XmlElement.RemoveAll also strips the element's attributes, not only its child nodes.
        if (current != null) current.RemoveAll();
    }

    public bool RemoveChild(int index)
    {
        // Without a cursor GetChild returns null, so this returns false before current is
        // dereferenced.
        XmlElement el = GetChild(index);
        if (el == null) return false;
        current.RemoveChild(el);
        return true;
    }

    /// <summary>
    /// Tar bort den aktuella noden. Efteråt är föräldern aktuell, eller ingen nod om det var rotelementet.
    /// </summary>
    public void DeleteCurrent()
    {
        if (current == null) return;
        XmlNode parent = current.ParentNode;
        parent.RemoveChild(current);
        // Deleting the root leaves the XmlDocument as parent, so the cursor becomes null instead
        // of being cast to an element.
        current = parent == doc ? null : (XmlElement)parent;
    }

  // Returns true if it worked, false if not.
  public bool AppendProcessingInstruction(string target, string data) {
      if (current == null) return false;
      XmlProcessingInstruction pi = doc.CreateProcessingInstruction(target, data);
      current.AppendChild(pi);
      return true;
  }

  // Returns true if it worked, false if not.
  public bool AppendCDataSection(string data) {
      if (current == null) return false;
      XmlCDataSection cdata = doc.CreateCDataSection(data);
      current.AppendChild(cdata);
      return true;
  }

  public string Text
  {
    // The getter joins the text of all descendants. The setter replaces all children with a single
    // text node.
    get { return current.InnerText; }
    set { current.InnerText = value; }
  }
  public string Name { get { return current.Name; } }
  public string LocalName { get { return current.LocalName; } }
  public string NamespaceURI { get { return current.NamespaceURI; } }
  public string Prefix {
      get { return current.Prefix; }
      set { current.Prefix = value; }
      }

  public string GetAttribute(string name)
  {
    return current.GetAttribute(name);
  }
  public void SetAttribute(string name, string value)
  {
    current.SetAttribute(name, value);
  }
  public void SetAttributeWithNamespace(string name, string namespaceURI, string value)
  {
    // Splits at the first colon, so "xsi:type" gives prefix xsi and local name type, keeping the
    // caller's prefix in the output.
    if (name.Contains(":"))
    {
        int i = name.IndexOf(':');
        string prefix = name.Substring(0, i);
        string local = name.Substring(i+1);
        XmlAttribute at = doc.CreateAttribute(prefix, local, namespaceURI);
        at.Value = value;
        current.SetAttributeNode(at);
    }
    else
    {
        // Without a prefix, the attribute with this local name and namespace is replaced if
        // present and created otherwise.
        current.SetAttribute(name, namespaceURI, value);
    }
  }
  public bool HasAttribute(string name)
  {
    return current.HasAttribute(name);
  }
  public void RemoveAttribute(string name)
  {
    current.RemoveAttribute(name);
  }

  /// <summary>
  /// Namespace declarations are attributes in this model, so xmlns attributes are included in the
  /// count and in index access.
  /// </summary>
  public int AttributeCount { get { return current.Attributes.Count; } }

  public string GetAttributeValueByIndex(int index)
  {
    try
    {
      // An out-of-range index is caught and returns an empty string. Because an empty value is
      // also legitimate, ErrorMessage tells the two apart.
      return current.Attributes[index].Value;
    }
    catch (Exception e)
    {
      lastException = e;
      return "";
    }
  }

  public string GetAttributeNameByIndex(int index)
  {
    try
    {
      return current.Attributes[index].LocalName;
    }
    catch (Exception e)
    {
      lastException = e;
      return "";
    }
  }

  public string GetAttributePrefixByIndex(int index)
  {
    try
    {
      return current.Attributes[index].Prefix;
    }
    catch (Exception e)
    {
      lastException = e;
      return "";
    }
  }

  public string GetAttributeNamespaceByIndex(int index)
  {
    try
    {
      return current.Attributes[index].NamespaceURI;
    }
    catch (Exception e)
    {
      lastException = e;
      return "";
    }
  }

    public bool WrapIntoSOAPEnvelope() {
        try {
        if (doc.DocumentElement != null &&
            (doc.DocumentElement.LocalName == "Envelope"))
            return true; // Redan omslaget. Ingen åtgärd nödvändig.
        XmlElement env = doc.CreateElement("soap:Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
        XmlElement body = doc.CreateElement("soap:Body", "http://schemas.xmlsoap.org/soap/envelope/");
        env.AppendChild(body);
        if (doc.DocumentElement != null) // Tom SOAP Body, om null.
            body.AppendChild(doc.DocumentElement);
        doc.AppendChild(env);
        return true;
        }
        catch (Exception e) {
            lastException = e;
            return false; }
    }

    public bool WrapIntoSOAPEnvelope12() {
        try {
        if (doc.DocumentElement != null &&
            (doc.DocumentElement.LocalName == "Envelope"))
            return true; // Redan omslaget. Ingen åtgärd nödvändig.
        // The same wrapping for SOAP 1.2, with prefix s, and Body takes the envelope's namespace.
        XmlElement env = doc.CreateElement("s:Envelope", "http://www.w3.org/2003/05/soap-envelope");
        XmlElement body = doc.CreateElement("s:Body", env.NamespaceURI);
        env.AppendChild(body);
        if (doc.DocumentElement != null) // Tom SOAP Body, om null.
            body.AppendChild(doc.DocumentElement);
        doc.AppendChild(env);
        return true;
        }
        catch (Exception e) {
            lastException = e;
            return false; }
    }

    public bool UnwrapSOAPEnvelope() {
        try {
        // The header is kept only in soapHeader, because the envelope holding it is replaced
        // below.
        soapHeader = doc.DocumentElement["Header", "http://schemas.xmlsoap.org/soap/envelope/"];
        // Takes the first child of Body as the new root. A missing root or Body throws
        // NullReferenceException, and a non-element first child fails the cast; both are caught
        // and return false.
        XmlElement body = (XmlElement) doc.DocumentElement["Body", "http://schemas.xmlsoap.org/soap/envelope/"].FirstChild;
        doc.ReplaceChild(body, doc.DocumentElement);
        return true;
        }
        catch (Exception e) {
            lastException = e;
            return false; }
    }

    public bool UnwrapSOAPEnvelope12() {
        try {
        soapHeader = doc.DocumentElement["Header", "http://www.w3.org/2003/05/soap-envelope"];
        XmlElement body = (XmlElement)
            doc.DocumentElement["Body", "http://www.w3.org/2003/05/soap-envelope"].FirstChild;
        doc.ReplaceChild(body, doc.DocumentElement);
        return true;
        }
        catch (Exception e) {
            lastException = e;
            return false; }
    }

    public XmlObject SOAPHeaderFromUnwrap {
      get {
        try {
            XmlObject header = new XmlObject();
            if (soapHeader != null)
                header.doc.AppendChild(header.doc.ImportNode(soapHeader, true));
            return header;
        }
        catch (Exception e) {
            lastException = e;
            return null; }
      }
    }

    public XmlObject CallSOAPService(string url)
    {
        // Empty user name and password are passed on, and the action is derived from the body.
        return CallSOAPServiceWithCredentials(url, "", "");
    }

    public XmlObject CallSOAPServiceWithCredentials(string url, string username, string password)
    {
        try {
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");

            // child::node() picks the first child node of any kind in Body, which after a normal
            // load without preserved whitespace is the operation element.
            XmlNode operation = doc.SelectSingleNode("/soap:Envelope/soap:Body/child::node()", nsm);
            // The SOAP 1.1 action is built from the operation's namespace and local name and
            // wrapped in double quotes. For namespace "urn:calc" and local name Add it is
            // "urn:calc/Add"; for "urn:calc/" no extra slash is added; with no namespace it is
            // just "Add".
            string action = operation.NamespaceURI == "" ?
                '"' + operation.LocalName + '"' :
                operation.NamespaceURI.EndsWith("/") ?
                    '"' + operation.NamespaceURI + operation.LocalName + '"' :
                    '"' + operation.NamespaceURI+"/" + operation.LocalName + '"';

            return CallSOAPServiceWithActionAndCredentials(url, action, username, password);
        }
        catch (Exception e) {
            lastException = e;
            return null; }
    }

    public XmlObject CallSOAPServiceWithActionAndCredentials(string url, string soapAction, string username, string password)
    {
        try {
        // Sends soapAction exactly as given, so callers of this overload supply any quotes
        // themselves.
        HttpWebRequest webRequest = (HttpWebRequest) WebRequest.Create(url);
        webRequest.Method = "POST";
        // Disabling Expect: 100-continue sends the body at once instead of waiting for an interim
        // reply.
        webRequest.ServicePoint.Expect100Continue = false;
        // 10*60*1000 milliseconds is a ten-minute timeout.
        webRequest.Timeout = 10*60*1000;
        webRequest.Headers.Add("SOAPAction", soapAction);
        webRequest.ContentType = "text/xml; charset=utf-8";
        // Credentials are set even when both strings are empty.
        webRequest.Credentials = new NetworkCredential(username, password);

        using (StreamWriter sw = new StreamWriter(webRequest.GetRequestStream(), Encoding.UTF8))
        {
            doc.Save(sw);
        }

        HttpWebResponse response;
        try {
            response = (HttpWebResponse) webRequest.GetResponse();
        }
        // Speciell hantering som görs enligt SOAP Version 1.1-specifikationen,
        // Andra servrar kanske svarar med status 200 ändå.
        // Undatags-id:t/felnamnet och felmeddelandet tar vi inte med oss i denna class.
        catch (WebException e) {
            // Only protocol errors are examined. Timeouts and connection failures are rethrown,
            // then caught by the outer handler, which returns null.
            if (e.Status != WebExceptionStatus.ProtocolError) throw;
            response = (HttpWebResponse) e.Response;
            // A 500 status with an XML body is treated as a SOAP fault reply and parsed like a
            // normal response. Any other error status is closed and rethrown, so the result is
            // null.
            if (response.StatusCode != HttpStatusCode.InternalServerError ||
                !response.ContentType.ToLower().Contains("text/xml")) { response.Close(); throw; }
        }

        using (HttpWebResponse httpResponse = response) {
        XmlObject reply = new XmlObject();
        // With no resolver, the reply's external DTDs and entities are not fetched.
        reply.doc.XmlResolver = null;
        // When the header names a charset, the text is decoded with it. Otherwise the raw stream
        // lets the parser detect the encoding from a byte order mark or the XML declaration.
        if (response.ContentType.ToLower().Contains("charset=")) {
            Encoding encoding = Encoding.GetEncoding(response.CharacterSet);
            using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), encoding)) {
                reply.doc.Load(streamReader);
                }
            }
        else {
            using (Stream stream = response.GetResponseStream()) {
                reply.doc.Load(stream);
                }
            }
        return reply;
        }
        }
        catch (Exception e) {
            lastException = e;
            return null; }
    }

    public XmlObject CallSOAPService12(string url)
    {
        try {
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("s", "http://www.w3.org/2003/05/soap-envelope");
            nsm.AddNamespace("a", "http://www.w3.org/2005/08/addressing");

            // SOAP 1.2 takes its action from a WS-Addressing Action header when present and
            // otherwise derives it from the body, as in the 1.1 case.
            XmlElement action = (XmlElement) doc.SelectSingleNode("/s:Envelope/s:Header/a:Action", nsm);
            XmlNode operation = doc.SelectSingleNode("/s:Envelope/s:Body/child::node()", nsm);
            string act = action != null ? '"' + action.InnerText + '"' :
                operation.NamespaceURI == "" ? '"' + operation.LocalName + '"' :
                operation.NamespaceURI.EndsWith("/") ? '"' + operation.NamespaceURI + operation.LocalName + '"' :
                    '"' + operation.NamespaceURI+"/" + operation.LocalName + '"';

        HttpWebRequest webRequest = (HttpWebRequest) WebRequest.Create(url);
        webRequest.Method = "POST";
        webRequest.ServicePoint.Expect100Continue = false;
        webRequest.Timeout = 60*10*1000;
        // SOAP 1.2 carries the action as a content-type parameter, so no SOAPAction header is
        // sent. No credentials are set on this request.
        webRequest.ContentType = "application/soap+xml;charset=utf-8;action="+act; // SOAP Version 1.2-stil

        using (StreamWriter sw = new StreamWriter(webRequest.GetRequestStream(), Encoding.UTF8))
        {
            doc.Save(sw);
        }

        HttpWebResponse response;
        try {
            response = (HttpWebResponse) webRequest.GetResponse();
        }

        // Speciell hantering som görs enligt SOAP Version 1.2-specifikationen,
        // Andra servrar kanske svarar med status 200 ändå.
        // Undatags-id:t/felnamnet och felmeddelandet tar vi inte med oss i denna class.
        catch (WebException e) {
            if (e.Status != WebExceptionStatus.ProtocolError) throw;
            response = (HttpWebResponse) e.Response;
            // A fault is accepted here only for status 500 with a SOAP 1.2 content type.
            if (response.StatusCode != HttpStatusCode.InternalServerError ||
                !response.ContentType.ToLower().Contains("application/soap+xml")) { response.Close(); throw; }
        }

        using (HttpWebResponse httpResponse = response) {
        XmlObject reply = new XmlObject();
        reply.doc.XmlResolver = null;
        if (response.ContentType.ToLower().Contains("charset=")) {
            Encoding encoding = Encoding.GetEncoding(response.CharacterSet);
            using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), encoding)) {
                reply.doc.Load(streamReader);
                }
            }
        else {
            using (Stream stream = response.GetResponseStream()) {
                reply.doc.Load(stream);
                }
            }
        return reply;
        } }
        catch (Exception e) {
            lastException = e;
            return null; }
    }

    // Nedan enkla sökvägar till Fault
    // http://schemas.xmlsoap.org/soap/envelope/:Fault
    // http://www.w3.org/2003/05/soap-envelope:Fault

    public bool IsFault {
      get {
      // Checks only the root's local name, which fits a reply after an Unwrap call has made Body's
      // first child, such as Fault, the root. It throws when the document has no root.
      return doc.DocumentElement.LocalName == "Fault";
      }
    }

    public string FaultInformation {
      get {
      try {
      // Rotelementets namnutrymme kartläggs till prefixet s.
      XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
      // Binding s to the root's own namespace lets one path serve any namespace, as long as Reason
      // and Text share the Fault element's namespace.
      nsm.AddNamespace("s", doc.DocumentElement.NamespaceURI);
      // Follows the SOAP 1.2 Fault/Reason/Text layout. When no such node exists, the null result
      // throws on InnerText, which is caught and yields an empty string.
      XmlElement faultstring = (XmlElement) doc.SelectSingleNode("/s:Fault/s:Reason/s:Text", nsm);
      return faultstring.InnerText;
      }
        catch (Exception e) {
            lastException = e;
            return ""; }
      }
    }

    public string ErrorMessage {
      get {
      string message = "";
        Exception e = lastException;
        // Walks the inner-exception chain from the outermost error inward, joining messages with
        // newlines. The result is empty when no error is recorded.
        while (e != null) {
          message += e.Message;
          if (e.InnerException != null) message += '\n';
          e = e.InnerException;
          }
          return message;
      }
    }

    public int ErrorLineNumber
    {
        // Only XmlException carries a position, from parse failures in Load, LoadXml or
        // AppendChildXml, so every other error type reports 0.
        get { return lastException is XmlException ? ((XmlException)lastException).LineNumber : 0; }
    }

    public int ErrorLinePosition
    {
        get { return lastException is XmlException ? ((XmlException)lastException).LinePosition : 0; }
    }
  }
}
