  namespace obrenex{
  	
	  public class BindingListener {
		  private udn_fenvodex page;
		  public int iLogIn;		//Link to key GROUP in XML file
		  public int iLogUt;		//Link to key GROUP in XML file
	
		  public BindingListener(udn_fenvodex page, int iLogIn, int iLogUt) {
			  this.page = page;
			  this.iLogIn = iLogIn;
			  this.iLogUt = iLogUt;
		  }
	  }
  }  
