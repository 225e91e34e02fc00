/*
 * Runs a script runner with a .js file named after this executable and relays console lines
 * between this process and the child. Main chooses the runner path, starts the child with input
 * and output redirected, then starts a thread that forwards console input and, when a pid argument
 * is given, a thread that watches that pid. Both threads share the static processTemp and pid.
 * When the child exits, this launcher kills itself.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Shide
{
	class Program
	{
		internal static Process processTemp;
		/// <summary>
		/// -1 means no pid argument was given, and then the pidverify thread is never started.
		/// </summary>
		internal static int pid = -1;
		
		internal static void read()
		{
			while( true )
			{
				try
				{
					string line = Console.ReadLine();
					// A null line (input closed) or an empty line is not forwarded.
					if ( line != null && line.Length > 0  )
					{
						processTemp.StandardInput.WriteLine(line);
					}
				} 
				catch( System.IO.IOException )
				{
					throw;
				}
			}
		}

		internal static void pidverify()
		{
			while( true )
			{
				try
				{
					// GetProcessById throws ArgumentException when no process has that id, which
					// is how a vanished watched process is detected.
					Process existingProcess = Process.GetProcessById(pid);
					existingProcess.Dispose();
				} 
				catch( System.ArgumentException )
				{
					if ( processTemp != null )
					{
						// The child gets an "exit:" line before being killed, and the kill raises
						// Exited, which ends this launcher too.
						processTemp.StandardInput.Write("exit:\n");
						processTemp.Kill();
					}
				}

				Thread.Sleep(5000);
			}
		}

		static string ProgramFilesx86()
		{
			string platform = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");

			// A 64-bit process, or a 32-bit one on 64-bit Windows (where PROCESSOR_ARCHITEW6432 is
			// set), uses ProgramFiles(x86).
			if (8 == IntPtr.Size
			    || (!String.IsNullOrEmpty(platform) && platform != ""))
			{
				return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
			}

			return Environment.GetEnvironmentVariable("ProgramFiles");
		}

		[STAThread]
		static void Main(string[] args)
		{
			string appdata = Environment.GetEnvironmentVariable("APPDATA");

			// Lookup order is kwcore.cmd under APPDATA, then the USERPROFILE path, then the
			// Program Files path, which is used without an existence check.
			appdata += "\\npm\\kwcore.cmd";
			FileInfo fi = new FileInfo(appdata);
			if( !fi.Exists )
			{
				appdata = Environment.GetEnvironmentVariable("USERPROFILE");
				appdata += "\\Kawix\\bin\\kwcore.exe";
				fi = new FileInfo(appdata);
				if( !fi.Exists )
				{
					appdata = ProgramFilesx86();
					appdata+="\\Kawix\\core\\kwcore.exe";
				}
			}
			
			if( args.Length != 0 )
			{
				// Int32.Parse throws on a non-numeric first argument.
				pid = Int32.Parse(args[0]);
			}
			
			
		    /* 
		     * Create your Process
		     */
		    ProcessStartInfo startInfo = new ProcessStartInfo();
		    startInfo.FileName = appdata;

			// For example, C:\tools\app.exe runs "C:\tools\app.exe.js", quoted so that spaces stay
			// in one argument.
			string processfile =  Assembly.GetExecutingAssembly().Location + ".js";
			startInfo.Arguments = "\"" + processfile + "\"";
			
		    startInfo.RedirectStandardOutput = true;
		    startInfo.RedirectStandardError = false;
		    startInfo.RedirectStandardInput= true;
		    startInfo.UseShellExecute = false;
		    startInfo.CreateNoWindow = true;
			
		    processTemp = new Process();
		    processTemp.StartInfo                  = startInfo;
		    processTemp.EnableRaisingEvents = true;
		    
		    // Exited is attached before Start, so a script that ends at once still ends this launcher.
		    processTemp.Exited += new EventHandler(
		    			(object sender, EventArgs e) => {
		                 Process.GetCurrentProcess().Kill();
		             });
		    
		    try {
		    	processTemp.Start();
		    } 
		    catch (Exception) {
		    	throw;
		    }
		    
		    processTemp.OutputDataReceived += new DataReceivedEventHandler(
		    (sender,e) =>
		    {
		    	Console.WriteLine(e.Data);
		    });
		    
		    Thread threadWrite = new Thread(read);
		    threadWrite.Start();

		    if( pid > -1 )
		    {
		    	Thread threadVerify = new Thread(pidverify);
		    	threadVerify.Start();
		    }

		    // Output lines only start arriving after this call. Main then returns, but the
		    // foreground input thread keeps the process alive.
		    processTemp.BeginOutputReadLine();
		}
	}
}
