  /*
   * Holds a us_gen object and two integers, iLogIn and iLogUt, all set once by the constructor.
   */
  namespace obrenex{

	  public class GenBindingListener {
		  private us_gen gen;
		  public int iLogIn;
		  public int iLogUt;

		  public GenBindingListener(us_gen gen, int iLogIn, int iLogUt) {
			  this.gen = gen;
			  this.iLogIn = iLogIn;
			  this.iLogUt = iLogUt;
		  }
	  }
  }
