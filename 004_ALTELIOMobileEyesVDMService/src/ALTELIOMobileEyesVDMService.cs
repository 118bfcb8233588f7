using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using log4net;
using ALTELIO.MobileEyes.VendorDeviceManager;
using libMobileEyes.Net;

namespace ALTELIO.MobileEyes.VDMService
{
	public class ALTELIOMobileEyesVDMService : ServiceBase
	{
		#region Designer generated code
		private System.ComponentModel.IContainer components;
		#endregion
		/// <summary>
		/// The logger category is Program's type, not this class.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(Program));
		//IDM thread timeout
		//Used to lock the main thread from executing the while loop until an event or a timeout has occurred
		//Timeout value allows the DMThread to execute every interval
		private static ManualResetEvent _ThreadNotifyingEvent = new ManualResetEvent(false);

		private static Process thisProcess = null;
		private static String VDMStatus = "L-1 MobileEyes VDM Service is Starting";

		private static VDMManager vdmMgr = null;
		private static bool isConnectedToDM = false;
		private static bool shuttingDown = false;

		public ALTELIOMobileEyesVDMService()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			try
			{
				// log4net must be configured before statusChanged, which logs through it.
				log4net.Config.XmlConfigurator.Configure();
				statusChanged("Starting...");
				// Queue the main service function for execution in a worker thread.
				Thread startThread = new Thread(startVDM);
				// startVDM runs on its own thread so OnStart returns to the Service Control
				// Manager without waiting for device start-up.
				startThread.Name = "startVDM";
				startThread.Start();

			}
			catch (Exception ex)
			{
				log.Error("startVDM thread: unhandled exception", ex);
				throw ex;
			}
		}

		protected override void OnStop()
		{
			statusChanged("Shutting Down...");

			shuttingDown = true;

			_ThreadNotifyingEvent.Reset();

			// Shutdown is called only while a Device Manager connection is up.
			if (isConnectedToDM)
			{
				vdmMgr.Shutdown();
			}

			// Wakes dmThreadLoop from its retry wait so it sees shuttingDown and leaves the loop.
			_ThreadNotifyingEvent.Set();

			// System exit code of the shutdown process;
			ExitCode = 0;

			statusChanged("Stopped");
		}

		private void startVDM()
		{
			log.Debug("Starting L-1 ID MobileEyes VDM");

			// A service's working directory is not its own folder, so it is set to the
			// executable's folder for relative paths.
			Environment.CurrentDirectory = Path.GetDirectoryName(Application.ExecutablePath); 
			log.Debug(String.Format("Working Directory {0}", Environment.CurrentDirectory));

			shuttingDown = false;
			isConnectedToDM = false;

			thisProcess = Process.GetCurrentProcess();
			thisProcess.PriorityClass = ProcessPriorityClass.AboveNormal;

			//VDM MGR
			vdmMgr = new VDMManager();
			// Handlers are attached before StartDeviceObjects so events raised during start-up
			// reach them.
			vdmMgr.LostDMConnection += vdmMgr_LostDMConnection;
			vdmMgr.DeviceChangedHandler += vdmMgr_DeviceChangedHandler;
			vdmMgr.StartDeviceObjects();

			//Start the thread that keeps the Device Manager connection alive
			Thread dmNetHandler = new Thread(dmThreadLoop);
			dmNetHandler.Name = "DM Network Handler";
			dmNetHandler.Start();

			statusChanged("Started");
		}


		private void resetVDM()
		{
		}

		void vdmMgr_DeviceChangedHandler(RME_DeviceChangeEvent deviceChanged)
		{
		}

		void vdmMgr_LostDMConnection(object sender, EventArgs e)
		{
			// The next pass of dmThreadLoop sees this flag and reconnects.
			isConnectedToDM = false;
			log.Debug("Lost DM connection");
		}

		/// <summary>
		/// While offline, each pass tries a handshake, polls iris devices on success, then waits 5
		/// s or until OnStop signals. While online, it only pings. It ends once shuttingDown is
		/// set.
		/// </summary>
		private void dmThreadLoop()
		{
			try
			{
				while (!shuttingDown)
				{
					//did we lose the connection to the DM?
					if (!isConnectedToDM)
					{
						int retryConnSeconds = 5;
						//attempt to reconnect until successful
						if (!connect())
						{
							statusChanged("Not Connected to Device Manager");
							log.Debug("Could not connect to the Device Manager. Will try again in " + retryConnSeconds.ToString() + " seconds.");
						}
						else
						{
							// The link is up again: the status no longer says it is connecting.
							statusChanged("Started");
							vdmMgr.IrisDevicePoll();
						}
					
						//have the dm thread sleep for retryConnSeconds before we try and connect again
						_ThreadNotifyingEvent.Reset();
						// 5 * 1000 = 5000 ms between connection attempts.
						_ThreadNotifyingEvent.WaitOne(retryConnSeconds * 1000);
					}
					else
					{
						//otherwise send a ping to the server
						vdmMgr.SendPingSignal();
					}
				}
			}
			catch (Exception ex)
			{
				log.Error("dmThreadLoop:  Unhandled exception.", ex);
				throw ex;
			}
		}

		private bool connect()
		{
			statusChanged("Connecting to Device Manager...");
			// This also updates the shared flag that dmThreadLoop and OnStop read.
			isConnectedToDM = vdmMgr.HandshakeWithDeviceManager();
			return isConnectedToDM;
		}

		/// <summary>
		/// Overwrites logs\MobileEyesVDMStatus under the executable's folder, making the folder if
		/// it is missing. A failed write is retried every 250 ms for 5 s, then given up and logged,
		/// so a locked or unwritable file never holds the caller, such as OnStart, for good.
		/// </summary>
		private void statusChanged(String status)
		{
			bool doStatus = false;

			String pathToExe = Path.GetDirectoryName(Application.ExecutablePath);
			String dirName = pathToExe + "\\logs";
			String file = dirName + "\\MobileEyesVDMStatus";

			log.Debug("statusChanged: " + status);
			// For example, "Started" becomes "L-1 MobileEyes VDM Service is Started".
			VDMStatus = "L-1 MobileEyes VDM Service is "  + status;

			int attempts = 0;
			while (!doStatus)
			{
				try
				{
					Directory.CreateDirectory(dirName);
					File.WriteAllText(file, VDMStatus);
					doStatus = true;
				}
				catch (Exception ex)
				{
					if (++attempts == 20)
					{
						log.Error("statusChanged: cannot write " + file, ex);
						return;
					}
					Thread.Sleep(250);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) { components.Dispose(); }
			base.Dispose(disposing);

		}

		#region Service Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ServiceName = "ALTELIO.MobileEyes.VDMService";
		}
		#endregion
	}
}
