/*
 * Serves files from a configured ticker folder to a web request after checking the item path and a
 * password. Page_Load reads the "pass" and "item" parameters, runs the checks in order and then
 * streams the file. The item is split as signature/company/file, and each part must match a folder
 * under tickerPath. The password is checked against a "passwd" element in an XML file, after
 * CryptString encodes it. Each failed check calls SendError, which writes an XML error and ends
 * the response, so no later step runs.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Configuration;
using System.IO;
using System.Text;

namespace TelbeRia
{
    public class _Default : System.Web.UI.Page
    {
        private String m_sSign;
        private String m_sPass;
        private String m_sItem;
        private String m_sTickerPath;
        /// <summary>
        /// Separator used to join tickerPath, signature, company and file names on the server's
        /// file system.
        /// </summary>
        private char dirSep;

        protected void Page_Load(object sender, EventArgs e)
        {
            dirSep = Path.DirectorySeparatorChar;

            m_sPass = Request.Params["pass"];
            m_sItem = Request.Params["item"];
            m_sTickerPath = ConfigurationManager.AppSettings["tickerPath"];

            // Check if ticker path exists, if not then send error
            CheckTickerPath();

            // Check that item is specified
            CheckItemSpecified();

            // Check password is specified
            CheckPasswordSpecified();

            // write file
            bool bImage = false;
            // The extension test is on the raw suffix, without a dot; items matching neither
            // branch keep the page's default content type.
            String lowerFile = m_sItem.ToLower();
            if (lowerFile.EndsWith("xml"))
            {
                Response.ContentType = "text/xml";
            }
            else if (lowerFile.EndsWith("jpg") || lowerFile.EndsWith("jpeg"))
            {
                // For "ABC/acme/logo.jpg" this yields "logo.jpg". With no slash, LastIndexOf
                // returns -1, so the whole item is used.
                string sFileName = m_sItem.Substring(m_sItem.LastIndexOf("/") + 1);
                Response.ContentType = "image/jpeg";
                Response.AddHeader("Content-disposition", "inline;filename=" + sFileName);
                bImage = true;
            }

            // Check that signature exists
            int nSlash = m_sItem.IndexOf("/");
            // The signature is the text before the first slash, so "ABC/acme/logo.jpg" gives
            // "ABC". An item without a slash gives an empty signature, which CheckSignature
            // rejects.
            m_sSign = (nSlash < 0) ? "" : m_sItem.Substring(0, nSlash);
            CheckSignature();

            // Everything after the first slash, e.g. "acme/logo.jpg". The empty-signature case has
            // already ended the response.
            String sSubItem = m_sItem.Substring(m_sItem.IndexOf("/") + 1);
            if (sSubItem != ConfigurationManager.AppSettings["userXmlFile"])
            {
                // company path is ($tickerPath\$sign\$what), check that it exists
                int nCompanySlash = sSubItem.IndexOf("/");
                String sCompany = (nCompanySlash < 0) ? "" : sSubItem.Substring(0, nCompanySlash);
                // Only a request for the configured user XML file may skip the company part; any
                // other sub-item needs a company folder under the signature folder.
                if ((sCompany == "") || !Directory.Exists(m_sTickerPath + dirSep + m_sSign + dirSep + sCompany))
                {
                    SendError("Query", "Specified company does not exist");
                }
            }

            String sFile;
            if (sSubItem == ConfigurationManager.AppSettings["userXmlFile"])
            {
                // For a user-file request the password file is the requested item itself.
                sFile = m_sItem;
            }
            else
            {
                string company = sSubItem.Substring(0, sSubItem.IndexOf("/"));
                // Otherwise the password comes from the company's XML file, e.g. "ABC" + sep +
                // "acme" + sep + companyXmlFile.
                sFile = m_sSign + dirSep + company + dirSep + ConfigurationManager.AppSettings["companyXmlFile"];
            }

            // check that a password xml file exists in this directory
            if (!File.Exists(m_sTickerPath + dirSep + sFile))
            {
                SendError("Configuration", "Specified company does not have a password xml file");
            }

            if (!PasswordCorrect(m_sPass, sFile))
            {
                SendError("Query", "Incorrect password");
            }

            // if this item doesn't exist, then send an error
            if (!File.Exists(m_sTickerPath + dirSep + m_sItem))
            {
                // Missing images are swapped for a placeholder image instead of an XML error, so
                // an image request still gets an image back.
                if (bImage)
                {
                    string missingImage = ConfigurationManager.AppSettings["imageMissingImage"];
                    // The configured placeholder is used only if it exists on disk; otherwise a
                    // fixed file name is used.
                    if ((missingImage == null) || !File.Exists(missingImage))
                    {
                        missingImage = "Image_missing_coin.jpg";
                    }

                    Response.Clear();
                    Response.ClearHeaders();
                    Response.Redirect(missingImage);
                    Response.End();
                }
                else
                {
                    SendError("Query", "Item does not exist");
                }
            }

            // Reached only after every check above has passed, because each SendError ends the
            // response.
            Response.TransmitFile(m_sTickerPath + dirSep + m_sItem);
            Response.End();
        }

        protected void CheckTickerPath()
        {
            // Both null and empty settings count as unset.
            if ((m_sTickerPath == null) || (m_sTickerPath == ""))
            {
                SendError("Configuration", "No tickerPath set");
            }
            if (System.IO.Directory.Exists(m_sTickerPath) == false)
            {
                SendError("Configuration", "tickerPath does not exist (" + m_sTickerPath + ")");
            }
        }

        protected void CheckSignature()
        {
            if ((m_sSign == null) || (m_sSign == ""))
            {
                SendError("Query", "Incorrect item path, couldn't parse signature");
            }
            if (System.IO.Directory.Exists(m_sTickerPath + dirSep + m_sSign) == false)
            {
                SendError("Query", "Signature does not have a ticker folder configured");
            }
        }

        protected void CheckItemSpecified()
        {
            // The null test comes first so that the Contains call below never runs on a null item.
            if ((m_sItem == null) || (m_sItem == ""))
            {
                SendError("Query", "You need to specify what item to get");
            }
            // Check there are no .. in the path
            if (m_sItem.Contains(@".."))
            {
                SendError("Query", "Item cannot contain '..'");
            }
        }

        protected void CheckPasswordSpecified()
        {
            if ((m_sPass == null) || (m_sPass == ""))
            {
                SendError("Query", "No password specified");
            }
        }

        // check that the password passed in matches the one in the relevant xml file
        protected bool PasswordCorrect(String sPass, String sXmlFile)
        {
            // read the file to find the correct password
            XmlTextReader reader = new XmlTextReader(m_sTickerPath + dirSep + sXmlFile);
            reader.XmlResolver = null;
            // Uses the first "passwd" element anywhere in the file. If there is none, ReadString
            // gives an empty string, and that never equals the encoded non-empty password.
            reader.ReadToFollowing("passwd");
            String actualPasswdValue = reader.ReadString();
            // Key 205 with flag 0 selects CryptString's adding direction. The stored value must
            // already hold the encoded form, because only the encoded input is compared.
            reader.Close();
            // crypt string, and compare
            
            
            if (CryptString(sPass, 205, 0)== actualPasswdValue)
            {
                return true;
            }
            return false;
        }

        protected void SendError(String sType, String sError)
        {
            // Print out the xml file, then return
            Response.Clear();
            Response.ContentType = "text/xml";
            // Writes straight into the response body, replacing any output that Clear removed.
            XmlTextWriter writer = new XmlTextWriter(Response.Output);

            writer.WriteStartDocument();
            writer.WriteStartElement("TelbeRiaError");
            writer.WriteElementString("Type", sType);
            writer.WriteElementString("Error", sError);
            writer.WriteEndElement();
            writer.WriteEndDocument();

            // Ending the response here stops the caller, so validation helpers do not need to
            // return a result.
            Response.End();
        }

        protected String CryptString(String str, int nKey, int nFlags)
        {
            Encoding unicode = Encoding.Unicode;
            Encoding iso = Encoding.GetEncoding("iso-8859-1");

            // Characters outside ISO-8859-1 become the encoding's replacement character before
            // they are encoded.
            byte[] raInput = Encoding.Convert(unicode, iso, unicode.GetBytes(str));

            byte[] Key = Encoding.ASCII.GetBytes("CRYPT_KEY_PLACEHOLDER");

		    int x, nPos;
            // The byte value of the key character selected by nKey becomes the starting point.
            // Each step reduces it modulo the key length, so it is always a valid index after the
            // first increment.
            int nKeyVal = Key[nKey % Key.Length];

            byte[] raOutput = new byte[raInput.Length];
		    for (x = 0; x < raInput.Length; x++)
		    {
                // Advances through the key cyclically before each byte. The first byte uses index
                // (Key[nKey % L] + 1) % L, where L is the key length.
                nKeyVal = (nKeyVal + 1) % Key.Length;

			    // Flag bit 0 set subtracts the key bytes and clear adds them. The two directions
			    // undo each other, and the byte cast wraps results modulo 256.
			    if ((nFlags & 0x01) == 0x01)
			    {
                    raOutput[x] = (byte)(raInput[x] - Key[nKeyVal]);
			    }
			    else
			    {
                    raOutput[x] = (byte)(raInput[x] + Key[nKeyVal]);
			    }
		    }

            // Each output byte maps to exactly one ISO-8859-1 character, so the result has the
            // same length as the input.
            return iso.GetString(raOutput);
        }
    }
}
