/*
 * Installs the service to run as LocalSystem with automatic start, replacing any registered copy
 * first and starting it once installed. Each hook finds the service by scanning every installed
 * service for a name containing the service name, and acts only on the first match. Uninstall and
 * rollback stop a running copy, then wait 30 s whether or not it was running, before the base
 * removal. Install also deletes the copy through advapi32 and polls until it is no longer listed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using log4net;

namespace ALTELIO.MobileEyes.VDMService
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		#region Designer generated code
		private IContainer components;
		#endregion

		private ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller ALTELIOMobileEyesVDMServiceInstaller;

		[DllImport("advapi32.dll")]
		public static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int scParameter);
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwNumServiceArgs);
		[DllImport("advapi32.dll")]
		public static extern int DeleteService(IntPtr SVHANDLE);
		[DllImport("advapi32.dll")]
		public static extern void CloseServiceHandle(IntPtr SCHANDLE);

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Deletes the named service through the service control manager. If either handle comes
		/// back zero, nothing is deleted and the failure is dropped. A deleted service can stay
		/// listed until its handles are released, which is why OnBeforeInstall polls afterwards.
		/// </summary>
		private void UnInstallService(string svcName)
		{
			int GENERIC_WRITE = 0x40000000;
			IntPtr sc_hndl = OpenSCManager(null, null, GENERIC_WRITE);
			if (sc_hndl.ToInt32() != 0)
			{
				int DELETE = 0x10000;
				IntPtr svc_hndl = OpenService(sc_hndl, svcName, DELETE);
				if (svc_hndl.ToInt32() != 0)
				{
					DeleteService(svc_hndl);
					CloseServiceHandle(svc_hndl);
				}
				CloseServiceHandle(sc_hndl);
			}
		}

		protected override void OnBeforeRollback(IDictionary savedState)
		{
			//kill the service before we remove it
			ServiceController[] services = ServiceController.GetServices();
			foreach (ServiceController item in services)
			{
				if ((item != null) && (item.ServiceName.Contains("ALTELIO.MobileEyes.VDMService")))
				{
					if (item.Status == ServiceControllerStatus.Running)
					{
						item.Stop();
					}
					// Waits a fixed 30 s even when Stop was not called, giving a stopping service
					// time to finish before removal.
					Thread.Sleep(30000);
					break;
				}
			}

			base.OnBeforeRollback(savedState);
		}

		protected override void OnBeforeUninstall(IDictionary savedState)
		{
			//kill the service before we remove it
			ServiceController[] services = ServiceController.GetServices();
			foreach (ServiceController item in services)
			{
				if ((item != null) && (item.ServiceName.Contains("ALTELIO.MobileEyes.VDMService")))
				{
					if (item.Status == ServiceControllerStatus.Running)
					{
						item.Stop();
					}
					Thread.Sleep(30000);
					break;
				}
			}

			base.OnBeforeUninstall(savedState);
		}

		/// <summary>
		/// Replaces an existing copy: stop it, delete it, then wait up to 60 s until it is gone so
		/// the base install does not find the name still registered. A copy that stays past that
		/// makes the base install fail instead of waiting for ever.
		/// </summary>
		protected override void OnBeforeInstall(IDictionary savedState)
		{
			//start fresh by killing the service before it we re-install
			bool hasService = false;
			ServiceController[] services = ServiceController.GetServices();
			foreach (ServiceController item in services)
			{
				if ((item != null) && (item.ServiceName.Contains("ALTELIO.MobileEyes.VDMService")))
				{
					hasService = true;
					if (item.Status == ServiceControllerStatus.Running)
					{
						item.Stop();
					}
					Thread.Sleep(30000);
					UnInstallService(item.ServiceName);
					break;
				}
			}

			//wait ti the service is completely removed
			int waited = 0;
			// With waited starting at 0, the test passes at most 60 times, one second each. A
			// round that finds no listed copy sets hasService false and ends the loop early.
			while (hasService && waited++ < 60)
			{
				Thread.Sleep(1000);
				services = ServiceController.GetServices();
				// Cleared before each scan, so a round with no match ends the loop.
				hasService = false;
				foreach (ServiceController item in services)
				{
					if ((item != null) && (item.ServiceName.Contains("ALTELIO.MobileEyes.VDMService")))
					{
						hasService = true;
						break;
					}
				}
			}

			base.OnBeforeInstall(savedState);
		}

		protected override void OnAfterInstall(IDictionary savedState)
		{
			// The base install runs first so the service is registered before it is looked up and
			// started.
			base.OnAfterInstall(savedState);

			//start the service
			ServiceController[] services = ServiceController.GetServices();
			foreach (ServiceController item in services)
			{
				if ((item != null) && (item.ServiceName.Contains("ALTELIO.MobileEyes.VDMService")))
				{
					// Start is skipped when the service is already running. It returns without
					// waiting for the service to reach Running.
					if (item.Status != ServiceControllerStatus.Running)
					{
						item.Start();
					}
					break;
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) { components.Dispose(); }
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.ALTELIOMobileEyesVDMServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// ALTELIOMobileEyesVDMServiceInstaller
			// 
			this.ALTELIOMobileEyesVDMServiceInstaller.DisplayName = "L-1 ID MobileEyes VDM Service";
			this.ALTELIOMobileEyesVDMServiceInstaller.ServiceName = "ALTELIO.MobileEyes.VDMService";
			this.ALTELIOMobileEyesVDMServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.ALTELIOMobileEyesVDMServiceInstaller});

		}
	}
}
