/*
 * Upload jobs are queued on an unbounded channel and a single background reader, started by the
 * constructor, takes them off one at a time. Each job then runs on its own task, so several
 * uploads may run at once. One cancellation source stops both the reader and every running job,
 * and Cancel (also used by Dispose) waits for them to finish.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using IxraRia.Common.Logging;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.Services
{
	/// <summary> Single-consumer channel-based implementations <see cref="Interfaces.IUploadService"/>. </summary>
	public sealed class UploadService : Interfaces.IUploadService
	{
		#region Private members

		private readonly IUploadJobRunner _uploadJobRunner;
		private readonly Task _dispatchTask;
		private readonly ILogger _logger = LogManager.GetLogger();

		private readonly Channel<UploadJob> _jobsChannel = Channel.CreateUnbounded<UploadJob>();
		private readonly CancellationTokenSource _cancellationTokenSource = new();

		/// <summary>
		/// Used as a set of in-flight job tasks; the byte value is ignored. The dispatcher adds
		/// entries and job-completion continuations remove them from other threads.
		/// </summary>
		private readonly ConcurrentDictionary<Task, byte> _runningJobs = new();

		#endregion

		#region Constructor

		public UploadService(IUploadJobRunner uploadJobRunner)
		{
			_uploadJobRunner = uploadJobRunner;
			_dispatchTask = Task.Run(DispatchJobsAsync);
		}

		#endregion

		#region Public methods

		public void StartUpload(UploadJob uploadJob)
		{
			// The channel is unbounded, so the write never waits for room. After Cancel the
			// dispatcher stops reading, so jobs written later stay queued and never run.
			_jobsChannel.Writer.TryWrite(uploadJob);
		}

		/// <summary>
		/// Cancel jobs and stop the dispatcher.
		/// </summary>
		public void Cancel()
		{
			_cancellationTokenSource.Cancel();

			var waitTimeout = TimeSpan.FromSeconds(30);
			try
			{
				if (!_dispatchTask.Wait(waitTimeout))
					_logger.Warn($"Dispatcher was not cancelled for '{waitTimeout}'");
				// The keys are snapshotted after the dispatcher has stopped, so no new job can
				// join. With two 30-second waits, Cancel can block for about 60 seconds.
				if (!Task.WhenAll(_runningJobs.Keys.ToArray()).Wait(waitTimeout))
					_logger.Warn($"Jobs were not cancelled for '{waitTimeout}'");
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error occured while cancelling jobs");
			}
		}

		public void Dispose()
		{
			Cancel();
		}
		#endregion

		private async Task DispatchJobsAsync()
		{
			try
			{
				await foreach (var job in _jobsChannel.Reader.ReadAllAsync(_cancellationTokenSource.Token))
				{
					// The job is not awaited here, so a slow upload does not hold back the jobs
					// queued behind it.
					var jobTask = Task.Run(() => RunJobAsync(job));

					_runningJobs.TryAdd(jobTask, 0);
					// The continuation is attached after TryAdd, so the removal always follows the
					// add, even for a job that has already finished.
					jobTask.ContinueWith(
						// ReSharper disable once UseDiscardAssignment
						t => _ = _runningJobs.TryRemove(t, out var _),
						TaskContinuationOptions.ExecuteSynchronously);
				}
			}
			catch (OperationCanceledException)
			{
				_logger.Trace("Upload dispatcher was cancelled");
				// Returning here skips the "finished" log, which is reached only when reading
				// stops for another reason.
				return;
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error occured while consuming jobs");
			}

			_logger.Info("Upload dispatcher finished work");
		}
		private async Task RunJobAsync(UploadJob job)
		{
			try
			{
				// The shared token lets Cancel stop running uploads and the dispatcher together.
				await _uploadJobRunner.Run(job, _cancellationTokenSource.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				_logger.Trace("Upload job was cancelled");
			}
			catch (Exception e)
			{
				_logger.Error(e, "Upload job failed unexpectedly");
			}
		}
	}
}
