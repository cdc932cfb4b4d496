  namespace obrenex{
  	
	  public class BindingListener {
		  private udn_fenvodex o;
		  public int iLogIn;		//Link to key GROUP in XML file
		  public int iLogUt;		//Link to key GROUP in XML file
	
		  public BindingListener(udn_fenvodex o, int iLogIn, int iLogUt) {
			  this.o = o;
			  this.iLogIn = iLogIn;
			  this.iLogUt = iLogUt;
		  }
	  }
  }  
