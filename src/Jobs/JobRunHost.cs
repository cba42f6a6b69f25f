/*
 * Runs every device of a job concurrently, through a semaphore sized from the
 * FleetManagement/ParallelDevices option, which defaults to one. Run starts one task per device.
 * Each task waits for a slot, logs on with either the job's saved credentials or its controller
 * credentials, and reports Running and then Succeeded or Failed through the callback. Dispose
 * frees the semaphore, so it belongs after Run's task completes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RobotStudio.FleetManagement.Addin.Jobs
{
    /// <summary>
    /// Runs one stage of a job on each of its devices, at most "ParallelDevices" at a time, and
    /// reports every status change.
    /// </summary>
    public class JobRunHost : IDisposable
    {
        private readonly JobViewModel _job;
        private readonly Action<DeviceJobModel> _onDeviceUpdated;
        private readonly string _rsDir;
        private readonly SemaphoreSlim _slots;

        public JobRunHost(JobViewModel job, JobExecutionStage stage, Action<DeviceJobModel> onDeviceUpdated, string rsDir)
        {
            _job = job;
            _onDeviceUpdated = onDeviceUpdated;
            _rsDir = rsDir;
            // The option sets the number of free slots, which must be at least 1 for any device to
            // start.
            _slots = new SemaphoreSlim(ABB.Robotics.RobotStudio.Options.GetValue("FleetManagement", "ParallelDevices", 1));
        }

        /// <summary>
        /// Completes when every device has succeeded or failed.
        /// </summary>
        public Task Run()
        {
            return Task.WhenAll(_job.Devices.Select(RunDeviceAsync));
        }

        private async Task RunDeviceAsync(DeviceJobModel device)
        {
            await _slots.WaitAsync();
            try
            {
                SetStatus(device, ExecuteState.Running);
                var accepted = _job.UseDefaultCredentials
                    ? await device.DeviceInfo.RunJobAsync(_job.DefaultUserName, _job.DefaultPassword)
                    : await device.DeviceInfo.RunJobAsync(_job.ControllerUserName, _job.ControllerPassword);
                SetStatus(device, accepted ? ExecuteState.Succeeded : ExecuteState.Failed);
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                // Unreachable, or the connection dropped.
                SetStatus(device, ExecuteState.Failed);
            }
            finally
            {
                // Releasing in finally lets a failed or throwing device still free its slot for
                // the next waiting device.
                _slots.Release();
            }
        }

        private void SetStatus(DeviceJobModel device, ExecuteState status)
        {
            device.ExecuteStatus.Status = status;
            _onDeviceUpdated(device);
        }

        public void Dispose()
        {
            _slots.Dispose();
        }
    }
}
