using System;
using System.IO;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Management;

internal class TDOWinService : ServiceBase
{
    const string _logFileLocation = ".\\service.log";
    const string _apiLogFile = ".\\api\\logs\\orson-api.log";
    const string _engineLogFile = ".\\engine\\logs\\orson-engine.log";
    private Process engine, api, ignite;
    private TextWriter engineLogWriter, apiLogWriter;
    private Timer logFlushTimer;
    private Timer tdoStartTimer;

    /// <summary>
    /// The entry point for the service
    /// </summary>
    /// <param name="args"></param>
    private static void Main(string[] args)
    {
        // Sets the current working directory so that relative paths resolve against the service directory
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        // Start the service
        Run(new TDOWinService());
    }

    /// <summary>
    /// Logs messages to a file.
    /// </summary>
    /// <param name="logMessage"></param>
    private void Log(string logMessage)
    {
        // Relative path resolves against the service directory set in Main; each call opens and
        // closes the file.
        File.AppendAllText(_logFileLocation, DateTime.Now + " : " + logMessage + Environment.NewLine);
    }

    /// <summary>
    /// Method to cause the inheriting stream writers to write their contents to file.
    /// </summary>
    private void FlushLogs(object state)
    {
        // A tick already under way when OnStop closes the logs flushes nothing
        try
        {
            engineLogWriter.Flush();
            apiLogWriter.Flush();
        } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// This method forms the correct java command to run an executable
    /// <br/> From the passed in cmd file path.
    /// </summary>
    /// <param name="pathToCmd"></param>
    /// <returns>The constructed java command with args</returns>
    private string GenerateCommandFromCmd(string pathToCmd)
    {
        Log("Generating command for " + pathToCmd + " file.");
        // replaces a batch variable
        Dictionary<string, string> replace = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // reads all lines from passed in cmd file, so we can parse it
        string[] bat = File.ReadAllLines(pathToCmd);
        foreach(string lin in bat)
        {
            string line = lin.Trim();
            string testText = line.ToLower();
            if(testText.StartsWith("set "))
            {
                int pos = 0;
                line = line.Substring(4);
                // Substring(4) drops "set " (4 chars), then any extra spaces are skipped; a SET
                // line with no '=' sets nothing and is passed over.
                if(line.IndexOf('=') < 0) { continue; }
                while(line[pos] == ' ') { pos++; }
                string key = "";
                while(line[pos] != '=')
                {
                    key += line[pos];
                    pos++;
                }
                pos++;
                string value = line.Substring(pos).Trim();
                // A later SET of the same variable replaces its value.
                replace[key] = value;
                Log("Found variable " + key + " with value " + value);
            }
            else if(testText.StartsWith("java"))
            {
                foreach(KeyValuePair<string, string> variable in replace)
                {
                    // Only variables set above the java line are substituted; names are matched
                    // whatever their case, as in cmd.exe.
                    line = Regex.Replace(line, Regex.Escape("%"+variable.Key+"%"), m => variable.Value, RegexOptions.IgnoreCase);
                }
                Log("Java command parsed: " + line);
                // Parsing stops at the first line starting with "java"; later lines are ignored.
                return line;
            }
        }

        throw new Exception("No java command found in " + pathToCmd);
    }

    /// <summary>
    /// Launches a java process from a workingDir, with the process info given in args
    /// <br/> and the event handler given in logHandler.
    /// </summary>
    /// <param name="workingDir"></param>
    /// <param name="args"></param>
    /// <param name="logHandler"></param>
    /// <returns>Java process</returns>
    private Process LaunchJava(string workingDir, string args, DataReceivedEventHandler logHandler)
    {
        // Removes output redirection from args
        if(args.IndexOf("1>") > -1)
        {
            // Everything from the first "1>" onward is cut, since output is captured through
            // redirected streams instead of shell redirection.
            args = args.Substring(0, args.IndexOf("1>"));
        }
        
        
        Log("Starting java.exe " + args);

        Process process = new Process();

        // Configure the process using the StartInfo properties.
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.WorkingDirectory = workingDir;
        process.StartInfo.FileName = "java.exe";
        process.StartInfo.Arguments = args;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.Start();
        // Binds log handler to process output and error events
        process.OutputDataReceived += logHandler;
        process.ErrorDataReceived += logHandler;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        return process;            
    }

    /// <summary>
    /// The titular args are fed to the java process, and they're necessary to run ignite correctly.
    /// </summary>
    /// <returns></returns>
    private string createIgniteArgString()
    {
        // DIGNITE_SUCCESS_FILE is made Guid based to avoid collision
        string jvmArgs = "-XX:+AggressiveOpts -Xms1g -Xmx1g -server -XX:MaxMetaspaceSize=256m -DIGNITE_QUIET=true -DIGNITE_SUCCESS_FILE=\"";
        string workDir = Path.GetFullPath(".\\ignite");
        // Example: with the service in C:\svc this gives C:\svc\ignite\work\ignite_success_<guid>,
        // a new name on every start.
        jvmArgs += workDir + "\\work\\ignite_success_" + Guid.NewGuid().ToString() + "\" ";
        jvmArgs += "-DIGNITE_HOME=\"" + workDir + "\" -DIGNITE_PROG_NAME=\"ignite.bat\" -Dfile.encoding=UTF-8 -cp \"";
        jvmArgs += workDir + "\\libs\\*;";
        jvmArgs += workDir + "\\libs\\ignite-control-utility\\*;";
        jvmArgs += workDir + "\\libs\\ignite-indexing\\*;";
        jvmArgs += workDir + "\\libs\\ignite-spring\\*\" ";
        jvmArgs += "org.apache.ignite.startup.cmdline.CommandLineStartup ";
        // The config path is relative, so it resolves against the Ignite working directory set in
        // LaunchJava.
        jvmArgs += "\"config\\default-config.xml\"";
        
        return jvmArgs;
    }

    /// <summary>
    /// Method that starts both engine and API communication backbone
    /// </summary>
    /// <param name="state"></param>
    private void StartEngineAndAPI(object state)
    {
        // Catch any exception from the java launcher method calls, due to the nature of this being a timer callback.
        try
        {
            Log("Starting engine.");
            // Gets the engine java command with args
            string engineCmdGen = GenerateCommandFromCmd(".\\engine\\run.bat");
            // Starts the engine, trimming off "java " (5 chars) from generated command.
            // As last param passes a method that formats and writes a log file, from data echoed from process.
            engine = LaunchJava(".\\engine", engineCmdGen.Substring(5),
                (object sender, DataReceivedEventArgs e) =>
                {
                    // Output that comes after OnStop has closed the log is dropped
                    try { engineLogWriter.Write(e.Data + Environment.NewLine); } catch (ObjectDisposedException) { }
                });

            Log("Starting API.");
            // Same as above
            string apiCmdGen = GenerateCommandFromCmd(".\\api\\run.bat");
            api = LaunchJava(".\\api", apiCmdGen.Substring(5),
                (object sender, DataReceivedEventArgs e) =>
                {
                    // Output that comes after OnStop has closed the log is dropped
                    try { apiLogWriter.Write(e.Data + Environment.NewLine); } catch (ObjectDisposedException) { }
                });
            Log("TDO Windows Service has been started.");
        } catch (Exception e)
        {
            Log(e.Message);
        }
    }

    /// <summary>
    /// OnStart method from the ServiceBase parent, responsible for starting necessary java processes
    /// </summary>
    /// <param name="args"></param>
    protected override void OnStart(string[] args)
    {
        base.OnStart(args);
        // Creates the needed StreamWriters
        // They are synchronized, since the output handlers and the flush timer use them from several threads.
        engineLogWriter = TextWriter.Synchronized(File.AppendText(_engineLogFile));
        apiLogWriter = TextWriter.Synchronized(File.AppendText(_apiLogFile));
        // The timer callback FlushLogs takes null for its state because we don't need it.
        // The timer waits a second before running FlushLogs, and checks every second.
        logFlushTimer = new Timer(FlushLogs, null, 1000, 1000);

        Log("Starting TDO Windows Service");
        // Prevent errors from the nature of the timer
        try
        {
            // Start ignite
            Log("Starting Ignite.");
            // Get the java command arguments for ignite.bat, and start the associated java process
            ignite = LaunchJava(".\\ignite", createIgniteArgString(),
                // Log handler method
                (sender, e) => { });

            // Implicitly start backbone after 15 seconds - due to loading time of ignite.
            tdoStartTimer = new Timer(StartEngineAndAPI, null, 15000, Timeout.Infinite);
        } catch (Exception e)
        {
            Log(e.Message);
        }
        
    }

    /// <summary>
    /// The OnStop method of the service class, responsible for killing the java processes, engine, api, and ignite.
    /// </summary>
    protected override void OnStop()
    {
        base.OnStop();
        // Stops the flush timer before the writers it uses are closed; a tick already under way may still run
        if (logFlushTimer != null)
        {
            logFlushTimer.Dispose();
        }
        // Closes file streams
        engineLogWriter.Dispose();
        apiLogWriter.Dispose();

        Log("Stopping TDO Windows Service");
        try
        {
            // Query to get the PIDs of active java processes that reference orson, or are ignite.
            string query = "SELECT ProcessId FROM Win32_Process WHERE Name = 'java.exe' AND CommandLine LIKE '%orson%'"
                + " OR CommandLine LIKE '%org.apache.ignite.startup.cmdline.CommandLineStartup%'";
            // This part runs the query, and converts the retrieved PIDs to a list
            List<int> _tdoProcessIds = null;
            using (ManagementObjectCollection objects = new ManagementObjectSearcher(query).Get())
            {
                // Win32_Process reports ProcessId as a uint, so it is unboxed as uint before the
                // cast to int.
                _tdoProcessIds = objects.Cast<ManagementObject>()
                    .Select(mo => (int)(uint)mo["ProcessId"]).ToList();
            }
            // If _tdoProcessIds is not null, and it has contents, iterate over it and kill the individual processes.
            if (_tdoProcessIds != null && _tdoProcessIds.Count > 0)
            {
                _tdoProcessIds.ForEach(pid =>
                {
                    // Each process is looked up and killed on its own: one that has exited since the
                    // query, or whose Kill throws, is logged and passed over, and the rest are still killed.
                    try
                    {
                        Process prs = Process.GetProcessById(pid);
                        Log("Killing " + prs.ProcessName + "[" + prs.Id + "]");
                        prs.Kill();
                    } catch (Exception e)
                    {
                        Log(e.Message);
                    }
                });
            }
        } catch (Exception e)
        {
            Log(e.Message);
        }
        
        Log("TDO Windows Service has been stopped.");
    }
}
