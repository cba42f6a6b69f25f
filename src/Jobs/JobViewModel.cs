using System.Collections.Generic;
using System.Xml.Linq;
using RobotStudio.FleetManagement.Core.Communication;

namespace RobotStudio.FleetManagement.Addin.Jobs
{
    /// <summary>
    /// A saved fleet job: its devices and the credentials a run logs on with. The user name and
    /// password saved in the job file are its default credentials.
    /// </summary>
    public class JobViewModel
    {
        public List<DeviceJobModel> Devices { get; } = new List<DeviceJobModel>();

        public string DefaultUserName { get; private set; }

        public string DefaultPassword { get; private set; }

        public bool UseDefaultCredentials { get; set; }

        public string ControllerUserName { get; set; }

        public string ControllerPassword { get; set; }

        /// <summary>
        /// Loads a job file: a root Job element with UserName and Password, and a Device element with
        /// a NetworkAddress per controller. The console host passes false for interactive.
        /// </summary>
        public static JobViewModel CreateFromXml(string fileName, bool interactive)
        {
            var root = XDocument.Load(fileName).Root;
            var job = new JobViewModel
            {
                DefaultUserName = (string)root.Attribute("UserName"),
                DefaultPassword = (string)root.Attribute("Password"),
            };
            foreach (var device in root.Elements("Device"))
            {
                job.Devices.Add(new DeviceJobModel(new DeviceInfo((string)device.Attribute("NetworkAddress"))));
            }
            return job;
        }
    }

    /// <summary>
    /// One device of a job and its status in the run.
    /// </summary>
    public class DeviceJobModel
    {
        public DeviceJobModel(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }

        public DeviceInfo DeviceInfo { get; }

        public ExecuteStatus ExecuteStatus { get; } = new ExecuteStatus();
    }

    public class ExecuteStatus
    {
        public ExecuteState Status { get; set; }
    }

    public enum ExecuteState
    {
        Running,
        Succeeded,
        Failed,
    }

    public enum JobExecutionStage
    {
        Execution,
    }
}
