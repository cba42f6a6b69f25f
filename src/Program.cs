using System;
using System.IO;
using ABB.Robotics.RobotStudio;
using System.Reflection;
using System.Runtime.CompilerServices;
using RobotStudio.FleetManagement.Addin.Jobs;
using RobotStudio.FleetManagement.Core.Communication;
using System.Linq;

namespace RobotStudio.FleetManagement.ConsoleHost
{
    /// <summary>
    /// Console entry point that runs a saved fleet job once and reports each device's status.
    /// </summary>
    class Program
    {
        private static string _lang = "en";
        private static string _rsDir;
        private static string _dataDir;

        [STAThread]
        static void Main(string[] args)
        {            
            // Needs at least the job file and one credential argument.
            if (args.Length < 2)
            {
                OnInvalidArgs();
                return;
            }

            string jobXmlFileName = args[0];
            if (!File.Exists(jobXmlFileName))
            {
                Console.WriteLine("Could not find job file: " + jobXmlFileName);
                return;
            }

            string userName;
            string password;
            // Compared only against args[1]; null user and password later select the job's default
            // credentials.
            if (string.Equals(args[1], "/defaultCredentials", StringComparison.OrdinalIgnoreCase))
            {
                userName = null;
                password = null;
            }
            else
            {
                // Options are matched by prefix, ignoring case, anywhere after the job file; the
                // first match wins and later duplicates are ignored.
                var userArg = args.FirstOrDefault(s => s.StartsWith("/user:", StringComparison.OrdinalIgnoreCase));
                var pwArg = args.FirstOrDefault(s => s.StartsWith("/password:", StringComparison.OrdinalIgnoreCase));
                // Both options are required together; with either missing nothing runs.
                if (userArg == null || pwArg == null)
                {
                    OnInvalidArgs();
                    return;
                }

                userName = userArg.Substring("/user:".Length);
                password = pwArg.Substring("/password:".Length);
            }

            var thisAssemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // ConsoleHost is located under RobotStudio's Components directory
            _rsDir = Path.GetFullPath(Path.Combine(thisAssemblyDir, @"..\.."));
            _dataDir = Path.GetFullPath(Path.Combine(thisAssemblyDir, @"..\..\.."));

            if (!File.Exists(Path.Combine(_rsDir, "RobotStudio.exe")))
            {
                // This fallback is mostly for debugging
                _rsDir = Path.GetFullPath(Path.Combine(thisAssemblyDir, @"..\..\..\..\RobotStudio\Bin\x86\Debug"));
                _dataDir = Path.GetFullPath(Path.Combine(thisAssemblyDir, @"..\..\..\..\Deploy\Components\Data"));
            }

            // Strips a trailing separator so _rsDir has one fixed form before it is handed to
            // JobRunHost.
            _rsDir = _rsDir.TrimEnd(Path.DirectorySeparatorChar);

            // Must be registered before RunJob is called and after _rsDir is final, since the
            // handler probes _rsDir.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            RunJob(jobXmlFileName, userName, password);
        }

        private static void OnInvalidArgs()
        {
            Console.WriteLine("Invalid command line arguments.");
            Console.WriteLine("Usage: RunJob.exe <jobxmlfile> /user:<user> /password:<pw>");
            Console.WriteLine("Or: RunJob.exe <jobxmlfile> /defaultCredentials");
        }

        /// <summary>
        /// Kept out of line so the RobotStudio and fleet types it uses are resolved only when it is
        /// first called, after Main has hooked AssemblyResolve; inlined into Main, loading could
        /// fail before the handler exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunJob(string jobXmlFileName, string userName, string password)
        {
            LicenseValidator.Initialize();
            // Engine start-up and the whole run stay inside this token's using block, so the
            // licence is held until shutdown is done.
            using (LicenseValidator.AcquireLicenseToken("Premium"))
            {
                RobotStudioAPI.Initialize(_dataDir);
				
                // Hack: When running without the UI, we use the parallel execution method since all devices are loaded to the controller in memory in this case.
                // This is a bit risky since it will try to connect to all devices at the same time, but should be ok for small systems.
                ABB.Robotics.RobotStudio.Options.SetDefaultValue("FleetManagement", "ParallelDevices", 4);
                Console.WriteLine("Using job file " + jobXmlFileName);
                var job = JobViewModel.CreateFromXml(jobXmlFileName, false);
                if (userName == null)
                    job.UseDefaultCredentials = true;
                else
                {
                    job.ControllerUserName = userName;
                    job.ControllerPassword = password;
                }

                Console.WriteLine("Starting execution");
                try
                {
                    // Wait blocks until the run ends and wraps any failure in an
                    // AggregateException, which the catch below prints.
                    using (var runHost = new JobRunHost(job, JobExecutionStage.Execution, OnDeviceUpdated, _rsDir))
                    {
                        runHost.Run().Wait();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unhandled exception: " + ex.ToString());
                }
                finally
                {
                    Console.WriteLine("Execution complete.");
                    RobotStudioAPI.Shutdown();
                }
            }
        }

        /// <summary>
        /// Callback from JobRunHost; prints one line per status change, such as "address: status".
        /// </summary>
        private static void OnDeviceUpdated(DeviceJobModel device)
        {
            Console.WriteLine($"{device.DeviceInfo.NetworkAddress}: {device.ExecuteStatus.Status}");
        }

        // Called when a referenced assembly is not found; in this case when we try to access an assembly in RobotStudio for whom we do not have a reference
        // Check if any assembly exist in RobotStudio's directory, if not, ignore the error.
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Don't mess with this assembly, it's loaded from a different location (satellite assemblies not fully supported by LoadFrom)
            if (args.Name.Contains("Autofac"))
                return null;

            var assemblyName = new AssemblyName(args.Name);
            var asmPath = Path.Combine(_rsDir, assemblyName.Name + ".dll");
            if (File.Exists(asmPath))
                return Assembly.LoadFrom(asmPath);

            // Second probe looks in the _lang subfolder, e.g. _rsDir\en\Name.dll, for
            // language-specific assemblies.
            asmPath = Path.Combine(_rsDir, _lang, assemblyName.Name + ".dll");
            if (File.Exists(asmPath))
                return Assembly.LoadFrom(asmPath);

            // Returning null lets the runtime report the load failure as usual instead of this
            // handler throwing.
            return null;
        }
    }
}
