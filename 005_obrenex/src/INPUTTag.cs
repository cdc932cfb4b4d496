/*
 * Turns the text of one INPUT tag into its attributes and writes it back out with new values. The
 * constructor cuts the text at the first '>' and reads type, name, src, size, maxlength and value
 * through UniTag.getPos; a missing type becomes "text". The predicates test whether name, value or
 * src refer to a '$' datafield. Callers can replace value and the src datafield name through the
 * setters, then call ToString2 to rebuild the tag from the stored text with those values spliced
 * in.
 */
using System;
using System.Text;
namespace obrenex {
    /// <summary>
    /// INPUT Tag med parametrar.
    /// </summary>
    public class INPUTTag {
            /// <summary>
            /// Tag text up to and including the first '&gt;'; with no '&gt;' IndexOf gives -1, so
            /// Substring(0,0) leaves an empty string and every parameter reads as absent.
            /// </summary>
            private string at;
            private string type;
            private string name;
            private string src;
            /// <summary>
            /// '$' plus the name characters that follow the first '$' in src, as built by
            /// subParameter; ToString2 puts this back in place of that name.
            /// </summary>
            private string srcValue;
            private string size;
            private string maxlength;
            private string value;
            /// <summary>
            /// When greater than 0, ToString2 writes it in parentheses after the name.
            /// </summary>
            private int index;

            /// <summary>
            /// When true, the constructor prints the tag and overwrites index, value and srcValue
            /// with fixed test data.
            /// </summary>
            private static bool bDEBUG=false;
            public INPUTTag(string s, int index){
		at=s.Substring(0,s.IndexOf('>')+1);
                if(bDEBUG) Console.WriteLine(at);
                this.index=index;
		type=readParameter(at,"type") ?? "text";
                name=readParameter(at,"name");
                src=readParameter(at,"src");
                // Must run after src is read, because subParameter works on src.
                srcValue=subParameter(src);
                size=readParameter(at,"size");
                maxlength=readParameter(at,"maxlength");            
                value=readParameter(at,"value");
                if(bDEBUG){
                    this.index=10;
                    value="nu blommar det i hagen";
                    srcValue="en fin blomma";
                }
            }
            public static void  main(String[] args){
                new INPUTTag("<INPUT TYPE=\"HIDDEN\" NAME=\"$1001\"\tSIZE=-1>",0);
           }

             /// <summary>
             /// getPos fills iStartData and iEndData on a hit; the text between them is returned,
             /// and null means the key is not in the tag.
             /// </summary>
             private String readParameter(String tag, String key){
		UniTag ut=new UniTag();
		if(ut.getPos(tag,key))
                    return tag.Substring(ut.iStartData,ut.iEndData-ut.iStartData);
                else 
                    return null;
             }
             /// <summary>
             /// Copies characters after the first '$' until UniDnr.CharOK rejects one, and prefixes
             /// '$'; null when src is null or has no '$'.
             /// </summary>
             private String subParameter(String srctag){
                    if(srctag==null) return null;
                    int iStartName=srctag.IndexOf('$');
                    if(iStartName<0) return null; // Har inte parametern namn
                     StringBuilder sbName=new StringBuilder("$");
                     iStartName++; // hoppa över DOLLAR                    
                     for(;iStartName<srctag.Length;iStartName++){
                         char c=srctag[iStartName];
                         if(!UniDnr.CharOK(c))break;
				sbName.Append(c);
                     }
                    return sbName.ToString();
             }
             /// <summary>
             /// True for a '$' anywhere in src, not only at its start.
             /// </summary>
             public bool isSrcDatafield(){
                if(src==null) return false;
                return  src.IndexOf('$')>=0;
             }
            public bool isHidden(){
		return type.ToLower().Equals("hidden");
            }
             public bool isImage(){
		return type.ToLower().Equals("image");
            }
             public bool isDatafield(){
                    return (!String.IsNullOrEmpty(name) && name[0] == '$');               
             }
             /// <summary>
             /// A checkbox value counts as a datafield when it starts with "[$"; any other type
             /// needs '$' as its first character.
             /// </summary>
             public bool isValueDatafield(){
                if(value==null || value.Length==0) return false;
		if(type.ToLower().Equals("checkbox")){
                       return value[0]=='[' && value[1]=='$';
                }else{
                       return value[0] == '$';
                }
             }
             public bool isValueNull(){
                if(value==null) return true;
                else return false;
             }
             public String stype(){
                    return type;
             }
             public String sname(){
                    return name;
             }
             public String svalue(){
                    return value;
             }
             public void setvalue(String sValue){
                    value=sValue;
             }
             public String srcDataField(){
                    return srcValue;
             }
             public void setSrcDataValue(String sValue){
                    srcValue=sValue;
             }
             /// <summary>
             /// Works on a copy of the stored tag text, and each getPos call scans the string
             /// produced by the step before it. For example, name "$1001" with index 2 becomes
             /// "$1001(2)", with quotes only when getPos set bFnutt. The value is always written
             /// inside double quotes, even an unquoted one, and src is rebuilt only when it
             /// contains '$'.
             /// </summary>
             public String ToString2(){
                UniTag ut=new UniTag();
                String s=at;
		StringBuilder sb;
		if(ut.getPos(s,"name") && index>0){
                        sb=new StringBuilder(50);
                        sb.Append(s.Substring(0,ut.iStart));
                        if(ut.bFnutt) sb.Append("\"");
                        sb.Append(name);
                        sb.Append("(");
                        sb.Append(index);
                        sb.Append(")");
                        if(ut.bFnutt) sb.Append("\"");
                        sb.Append(s.Substring(ut.iEnd));                        
                        s=sb.ToString();
                 }
		if(ut.getPos(s,"value")){
                        sb=new StringBuilder(50);
                        sb.Append(s.Substring(0,ut.iStart));
                        sb.Append("\"");
                        sb.Append(value);
                        sb.Append("\"");
                        sb.Append(s.Substring(ut.iEnd));
                        s=sb.ToString();
                 }
                   if(ut.getPos(s,"src")){
                   char c;
                   int iStartName,t;
                   // t keeps the position of '$' so the text before the name survives; the loop
                   // then moves iStartName to the first character after the name.
                   t=iStartName=src.IndexOf('$');
                   if(iStartName>=0){ // Har parametern namn
                        sb=new StringBuilder(50);
                        sb.Append(s.Substring(0,ut.iStart));
                        if(ut.bFnutt) sb.Append("\"");
                        iStartName++; // hoppa över DOLLAR
                        for(;iStartName<src.Length;iStartName++){
                            c=src[iStartName];
                            if(!UniDnr.CharOK(c))break;
                        }
                        // With '$' at index 1 and the name ending before index 4, the result is
                        // src[0..1) + srcValue + src[4..], so only the name is replaced.
                        sb.Append(src.Substring(0,t));
                        sb.Append(srcValue);
                        sb.Append(src.Substring(iStartName));
                        if(ut.bFnutt) sb.Append("\"");
                        sb.Append(s.Substring(ut.iEnd));                        
                        s=sb.ToString();
                   }
                }
                return s;
            }
            

    }
}
