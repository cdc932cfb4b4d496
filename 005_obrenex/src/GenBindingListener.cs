  namespace obrenex{

	  public class GenBindingListener {
		  private us_gen o;
		  public int iLogIn;
		  public int iLogUt;

		  public GenBindingListener(us_gen o, int iLogIn, int iLogUt) {
			  this.o = o;
			  this.iLogIn = iLogIn;
			  this.iLogUt = iLogUt;
		  }
	  }
  }
