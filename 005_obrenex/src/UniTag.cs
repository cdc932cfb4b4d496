/*
 * Locates the value of a key=value attribute inside a tag string. getPos searches a lower-cased
 * copy for the key, so matching ignores case, then skips spaces after '=' and records in public
 * fields where the value starts and ends, telling a quoted value from a bare one. The
 * three-argument form starts the key search at startix instead of at 0.
 */
using System;
namespace obrenex

{
/// <summary>
/// UniTag is used to extract data from HTML pages containing PYRADO
/// tags &lt;Fenvodex&gt;data&lt;/Fenvodex&gt; and to locate the value of a keyword in a tag.
/// </summary>
 public class UniTag 
 {
    public UniTag()
    {
    }
    /// <summary>
    /// iStart and iEnd bound the value including any quotes; iStartData and iEndData bound it
    /// without them.
    /// </summary>
    public int      iStart;
    public int      iStartData;
    public int      iEnd;
    public int      iEndData;
    /// <summary>
    /// True when the value was enclosed in double quotes.
    /// </summary>
    public bool        bFnutt;
    public bool getPos(String tag, String key)
    {
        int add=0;
        key = key.ToLower();
        String lowerTag = tag.ToLower();
        int iA,iT;
        iT = lowerTag.IndexOf(key+'=');
        if(iT == -1)
        {
            // Handles spacing such as "name = x": the key followed by a space, then only spaces up
            // to a required '='.
            iT = lowerTag.IndexOf(key+' ');
            if(iT == -1)
                return false;
            iA=lowerTag.IndexOf(' ',iT);
            while(lowerTag[iA]==' ')
                iA++;
            if(lowerTag[iA]!='=')
                return false;
        }
        else
            iA = lowerTag.IndexOf('=', iT);
        int iD = iA+1;
        while(tag[iD] == ' ')
          iD++;
        iStart = iStartData = iD;
            int iLast;
                try {            
                    char charAt=tag[iD];
                
                        bFnutt = false;
                        if(charAt == '"') {
                            bFnutt = true;
                            iD++;
                            iStartData++;
                            // Example: in <x name="ab">, iStart is 8, iStartData 9, iEndData 11
                            // (the closing quote) and iEnd 12, so the data is characters 9 and 10.
                            iLast = tag.IndexOf('"', iD);
                            if(iLast != -1)
                                add =1;
                        } else
                            iLast = tag.IndexOf(' ', iD);
                        // A bare value ends at the next space, else at '>', else at the end of the
                        // tag; an unclosed quote falls back the same way without adding 1 to iEnd.
                        if(iLast == -1)
                            iLast = tag.IndexOf('>', iD);
                        if(iLast == -1)
                            iLast = tag.Length;
                        iEnd = iEndData = iLast;
                        iEnd +=add;
					
						return true;
                    }
                 catch (Exception e)
                    {
                    // Failures are logged through the shared udn_fenvodex log and reported as
                    // false.
                    udn_fenvodex.uLog.Log("X", key+"="+tag.Substring(iD));
                    udn_fenvodex.uLog.Log("X", e.ToString());
                    return false;
                    }
                
    }
    
/// <summary>
/// Same as getPos(tag, key), except the key search starts at startix and only
/// IndexOutOfRangeException is caught.
/// </summary>
public bool getPos(String tag, String key, int startix)
    {
        int add=0;
        key = key.ToLower();
        String lowerTag = tag.ToLower();
        int iA,iT;
        iT = lowerTag.IndexOf(key+'=',startix);
        if(iT == -1)
        {
            iT = lowerTag.IndexOf(key+' ',startix);
            if(iT == -1)
                return false;
            iA=lowerTag.IndexOf(' ',iT);
            while(lowerTag[iA]==' ')
                iA++;
            if(lowerTag[iA]!='=')
                return false;
        }
        else
            iA = lowerTag.IndexOf('=', iT);
        int iD = iA+1;
        while(tag[iD] == ' ')
          iD++;
        iStart = iStartData = iD;
            int iLast;
                try {            
                    char charAt=tag[iD];
                
                        bFnutt = false;
                        if(charAt == '"') {
                            bFnutt = true;
                            iD++;
                            iStartData++;
                            iLast = tag.IndexOf('"', iD);
                            if(iLast != -1)
                                add =1;
                        } else
                            iLast = tag.IndexOf(' ', iD);
                        if(iLast == -1)
                            iLast = tag.IndexOf('>', iD);
                        if(iLast == -1)
                            iLast = tag.Length;
                        iEnd = iEndData = iLast;
                        iEnd +=add;
					
						return true;
                    }
                 catch (IndexOutOfRangeException e)
                    {
                    udn_fenvodex.uLog.Log("X", key+"="+tag.Substring(iD));
                    udn_fenvodex.uLog.Log("X", e.ToString());
                    return false;
                    }
                
    }
   
 } //end class UniTag

}
