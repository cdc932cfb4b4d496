  using System;
  
  namespace obrenex{
  	
	  public class XMLGRAPHICTag {
		  private String at;		// The actual tag  
		  public String name;		// The actual NAME part of the tag ;
		  private int index;		// For presetting variables
		  public FenbezoData udQuery; // Query to notify server
		
		  public XMLGRAPHICTag(String s,int index, FenbezoData udQuery){
			  this.at = s.Substring(0, s.IndexOf('>') + 1);
			  this.index = index;
			  this.udQuery = udQuery;
			  this.name = readParameter(at, "name");
		  }
		
		  private String readParameter(String tag, String key){
			  UniTag ut = new UniTag();

			  if (ut.getPos(tag, key)) {
				  /* Get the value */
				  String value=tag.Substring(ut.iStartData, ut.iEndData - ut.iStartData);
				  int indx = value.IndexOf("[$");	
				  if (indx > -1){
					  if (udQuery!=null)
						  value = udQuery.find(value.Substring(indx+1, value.IndexOf("]") - indx - 1));
				      else
						  value = null;
				  }
				  return value;
			  }
			  return null;
		  }

		  public String getName(){
			  return name;
		  }
	  }
  }  
