/*
 * Hands the one service instance to the service control manager, which blocks until it stops.
 */
using System.ServiceProcess;

namespace ALTELIO.MobileEyes.VDMService
{
	static class Program
	{
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] { 
                new ALTELIOMobileEyesVDMService() 
            };

			ServiceBase.Run(ServicesToRun);
		}
	}
}
