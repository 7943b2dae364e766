/*
 * Runs a Java message-queue server as the Windows service FMQ. Main picks the Java executable and
 * license mode, then runs the service, or in dev mode calls OnStart directly and blocks. OnStart
 * builds the JVM command line from app settings and starts the process, keeping its id in procid
 * so OnStop can kill it. Unlicensed runs schedule a weekly license check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using Dalravik.Concurrent;
using Dalravik.Dongle;
using Dalravik.FileSystem;
using Dalravik.LINQ;
using Dalravik.Quartz;
using Dalravik.Utils;

namespace FMQSvc {
	class Program : ServiceBase {
		#region Entry
		const string JOB_NAME = "mon10am";

		private int procid = 0;
		private string javaPath;
		static void Main(string[] args) {
			var svc = new Program();

			var kvs = ConfigurationManager.AppSettings;
			var java = kvs["Java"];
			// The bundled JRE is used only when the Java setting is empty and this file exists;
			// otherwise javaPath stays null and OnStart uses the setting.
			var defaultJava = "{0}jre\\bin\\java.exe".format(Wd);
			if (java.empty() && File.Exists(defaultJava))
				svc.javaPath = defaultJava;

			var ver = kvs["Version"];
			// Settings that exist but lack Version count as licensed without calling
			// License.Permit.
			if (kvs.Count != 0 && ver.empty()) {
				svc.LicOn();
			}
			else if (License.Permit()) {
				svc.LicOn();
			}
			else {
				QuartzUtils.Init(1);
				// Quartz cron fields are seconds, minutes, hours, day of month, month and weekday,
				// so this runs LicCheck every Monday at 10:00:00.
				QuartzUtils.Invoke(JOB_NAME, "0 0 10 ? * MON", svc.LicCheck);
				svc.LicOff();
			}
			if (AppUtils.DevSvcMode) {
				svc.OnStart(args);
				LockUtils.Wait();
			}else ServiceBase.Run(svc);
		}

        private void LicCheck() {
			if (License.Permit()) {
				QuartzUtils.StopSchedule(JOB_NAME);
				EvLog.WriteEntry("License version applied", EventLogEntryType.Information);
			}
			else {
				EvLog.WriteEntry("License expired, stop service", EventLogEntryType.Error);
				// Stop reaches OnStop, which kills the Java process.
				Stop();
			}
		}
		private void LicOff() {
			EvLog.WriteEntry("Trial version, next monday 10:00 AM service will be stopped", EventLogEntryType.Warning);
		}
		private void LicOn() {
			EvLog.WriteEntry("License version started", EventLogEntryType.Information);
		}
		public EventLog EvLog {
			get {
				// A new EventLog is built on each access, with the service name as its source.
				return new EventLog("Application", Environment.MachineName, ServiceName);
			}
		}
		#endregion

		public Program() {
			this.ServiceName = "FMQ";
		}

		protected override void OnStart(string[] args) {
			var sb = new StringBuilder(256);
            var kvs = ConfigurationManager.AppSettings;

            var java = javaPath ?? kvs["Java"];
			var path = String.IsNullOrEmpty(java) ? "java" : java.Trim();


			var val = kvs["MinMemory"];
			if(!val.empty())sb.AppendFormat(" -Xms{0}m", val.intOf(256));

			val = kvs["MaxMemory"];
			if (!val.empty()) sb.AppendFormat(" -Xmx{0}m", val.intOf(1024));
			
			val = kvs["PortNo"];
			if (!val.empty()) sb.AppendFormat(" -Dfmqserver.port={0}", val.intOf(7542));

			val = kvs["Forward"];
			if (!val.empty()) sb.AppendFormat(" -Dfmqserver.forward={0}", val.Trim());

			// Picks the last match returned for dalravik-*.jar; throws if the working directory has
			// none, so the service fails to start.
			var jar = FileUtils.GetFileInfos(Wd, "dalravik-*.jar", false).Last().Name;
			// Classpath entries are relative and separated by semicolons, so they resolve against
			// Wd, which Execute sets as the working directory.
			sb.AppendFormat(" -cp .;{0};target/dependency/* kr.dalravik.fmqserver.MQServer", jar);
			Execute(path, Wd, sb.ToString());
		}

        private static string Wd{
            get{
				return AppUtils.BaseDirectory;
			}
		}

		private void Kill(){
			try{
				Process.GetProcessById(procid).Kill();
			}catch(Exception){}
		}
		protected override void OnStop() {
			base.OnStop();
			Kill();
		}

		void Execute(string path, string wd, string args) {
			var proc = new Process();
			var info = new ProcessStartInfo();
			if(!String.IsNullOrEmpty(wd))info.WorkingDirectory = wd;
			
			info.FileName = path;

			info.Arguments = args;
			info.UseShellExecute = false;
			proc.StartInfo = info;
			proc.Start();
			// Only the id is kept; Kill looks the process up again by it.
			procid = proc.Id;
		}

	}
}
