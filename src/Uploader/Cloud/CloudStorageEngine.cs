/*
 * Moves files from a local watch folder to S3-compatible storage through one scheduler with two
 * prioritised queues, and keeps running byte and file counts for progress events. Paths are routed
 * by file-name prefix: allocation and manifest files are read straight from disk in the
 * higher-priority queue, while event files go through a throttled stream whose progress callbacks
 * fill per-file records that are summed into doneSize. A one-second timer turns doneSize into a
 * rolling speed and time left, and each counter change raises OnUploadCountChanged; once no more
 * files are announced and every counted byte is done, a session event is tracked and the counters
 * reset. Failures re-queue the path, and S3 token errors raise OnInvalidCredentials. Stop cancels
 * the shared token and polls a task counter before calling back, paths arriving meanwhile are
 * parked, and Restart rebuilds queues and token and queues the parked paths again.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using NLog;
using Timer = System.Timers.Timer;
using SeldeRo.API.Objects;
using SeldeRo.Helpers;
using SeldeRo.Uploader.Helper;
using SeldeRo.Uploader.Uploader;
using SeldeRo.Uploader.Uploader.Cloud;

namespace SeldeRo.Uploader.Cloud
{
	/// <summary>
	/// Counters and uploadProgressReports are guarded by uploadCountLock, the IsShutdown flag and
	/// task creation by shutdownLockObject, and pausedUploadsList by its own monitor;
	/// bytesUploadedPerSecond and timeLeftOfUpload are written only from the speed timer callback.
	/// </summary>
	class CloudStorageEngine
	{
		#region Class: CloudStorageEngine.UploadCountChangedArgs

		/// <summary>
		/// Carries a snapshot of the engine's counters taken when the event is raised; its values
		/// are fixed at construction while the engine's fields keep changing.
		/// </summary>
		public class UploadCountChangedArgs : EventArgs
		{
			private int doneCount;
			private long totalSize;
			private long uploadedSize;
			private long bytesPerSecond;
			private long secondsLeft;

			public UploadCountChangedArgs(int doneCount, long totalSize, long uploadedSize, long bytesPerSecond, long secondsLeft)
			{
				this.doneCount = doneCount;
				this.totalSize = totalSize;
				this.uploadedSize = uploadedSize;
				this.bytesPerSecond = bytesPerSecond;
				this.secondsLeft = secondsLeft;
			}

			public int GetUploadedCount()
			{
				return doneCount;
			}

			public long GetTotalSize()
			{
				return totalSize;
			}

			public long GetUploadedSize()
			{
				return uploadedSize;
			}

			public long GetBytesPerSecond()
			{
				return bytesPerSecond;
			}

			public long GetSecondsLeft()
			{
				return secondsLeft;
			}
		}

		#endregion Class

		#region Static

		/// <summary>
		/// Upper bound on parallel tasks in the scheduler; maxNofThreadsFromBytesPerSecond clamps
		/// its result to this.
		/// </summary>
		const int MAX_CONCURRENT_UPLOADS = 6;
		/// <summary>
		/// Applied to each request as its ReadWriteTimeout, 10 seconds.
		/// </summary>
		const int CLOUD_READWRITE_TIMEOUT = 10000;
		const int CLOUD_TIMEOUT = 10800000; // 3 hours
		/// <summary>
		/// Milliseconds Stop waits for queued and running tasks before reporting the shutdown as
		/// timed out.
		/// </summary>
		const long SHUTDOWNCLEANUP_TIMEOUT = 90000;

		/// <summary>
		/// Tested against the file name without extension and anchored at the start, so
		/// "allocation_7.json" matches while "old_allocation_7.json" does not.
		/// </summary>
		static Regex allocationRegex = new Regex("^allocation_");
		static Regex manifestRegex = new Regex("^manifest_");
		static Regex uploadFileRegex = new Regex("^event_");
		static Logger log = NLog.LogManager.GetCurrentClassLogger();

		#endregion

		#region Instance Variables

		UploadController controller;
		string monitorFolder;

		AmazonS3Client cloudClient;
		QueuedTaskScheduler scheduler;
		TaskScheduler allocationsQueue;
		TaskScheduler uploadsQueue;
		ConcurrentBag<string> uploadedFiles = new ConcurrentBag<string>();

		AmazonCredentials credentials;
		/// <summary>
		/// Every task is created with this token; Stop cancels it and Restart replaces the source,
		/// as a cancelled source stays cancelled.
		/// </summary>
		CancellationTokenSource shutdownTokenSource;
		CancellationToken shutdownToken;
		readonly object shutdownLockObject = new object();
		readonly object uploadCountLock = new object();

		Timer uploadSpeedCalculationTimer;
		Timer shutdownCleanupTimer;
		Timer uploadNotifyTimer;
		/// <summary>
		/// Per-second byte rates from the speed timer, trimmed to the four newest.
		/// </summary>
		List<long> transferRateHistory = new List<long>();
		/// <summary>
		/// Paths parked while the engine is shut down or the account is paused; Restart queues them
		/// again and empties the list.
		/// </summary>
		List<string> pausedUploadsList = new List<string>();
		/// <summary>
		/// Keyed by full file path; the sum of BytesTransferred over all entries becomes doneSize,
		/// and Restart treats a present entry as already counted in totalSize.
		/// </summary>
		Dictionary<string, FileUploadProgress> uploadProgressReports;
		/// <summary>
		/// Unix seconds when the first event file of a session was queued; 0 means no session has
		/// started, and ResetCounters sets it back.
		/// </summary>
		public uint UploadStartedTimestamp = 0;
		long lastCalculatedTimestamp = 0;
		long lastCalculatedBytesTransferred = 0;
		long bytesUploadedPerSecond = 0;
		long timeLeftOfUpload = 0;
		int doneCount = 0;
		/// <summary>
		/// Files still expected from the caller; a session only counts as complete while this is 0.
		/// </summary>
		int willReceiveCount = 0;
		long totalSize = 0;
		public long TransferTotalSize { get { return totalSize; } }
		long doneSize = 0;
		public int TransferTotalCompletionCount { get { return doneCount; } }
		public long TransferTotalCompletionSize { get { return doneSize; } }
		public int TransferPercentCompleted
		{
			get
			{
				if (!totalSize.Equals(0))
				{
					// Integer percent, rounded down: 250 of 1000 bytes gives 25; with nothing
					// counted it reports 0 instead of dividing by zero.
					return (int)((100 * doneSize) / totalSize);
				}

				return 0;
			}
		}

		/// <summary>
		/// Incremented for each task created and decremented by that task's continuation; the
		/// shutdown timer waits for it to reach 0.
		/// </summary>
		long scheduledRunningTaskCounter = 0;

		public bool IsInitialized = false;
		public bool IsShutdown = false;
		DateTime shutdownDateTime;
		// Notify when the cloud engine has stopped all requests
		Action<bool> shutdownCompletedAction;

		#endregion

		#region Events

		// Notify the updater when upload statistics changes
		public event EventHandler<UploadCountChangedArgs> OnUploadCountChanged;
		// Notify when the cloud client reports that the credentials are invalid
		public event EventHandler OnInvalidCredentials;

		#endregion

		#region Constructor

		///<summary>
		/// Initializes the cloud storage engine
		///</summary>
		public CloudStorageEngine(UploadController controller, string monitorFolder)
		{
			// The token must exist before anything is queued, since each queueing method captures
			// it.
			ResetCancellationToken();
			uploadProgressReports = new Dictionary<string, FileUploadProgress>();
			this.monitorFolder = monitorFolder;
			this.controller = controller;
		}

		private void ResetCancellationToken()
		{
			// Queue Cancellation Support
			shutdownTokenSource = new CancellationTokenSource();
			shutdownToken = shutdownTokenSource.Token;
		}

		#endregion Constructor

		/// <summary>
		/// Called lazily by QueueUploadFile when no timer exists; clearing the history keeps rates
		/// from an earlier session out of the average.
		/// </summary>
		public void StartUploadSpeedCalculation()
		{
			// Reset counters
			transferRateHistory.Clear();
			// Start timer to calculate average upload speed
			uploadSpeedCalculationTimer = new Timer(1000);       // timeout in milliseconds
			uploadSpeedCalculationTimer.Elapsed += UploadSpeedCalculationTimerEvent;
			uploadSpeedCalculationTimer.Start();
		}

		public void UploadSpeedCalculationTimerEvent(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Calculate bytes/second
			long nowSeconds = (DateTime.Now.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond;
			long secondsSinceLastReport = nowSeconds - lastCalculatedTimestamp;

			long transferredSinceLastEstimate = doneSize - lastCalculatedBytesTransferred;

			// A tick within the same second as the last sample takes no sample, which also keeps
			// the division below from hitting zero.
			if (secondsSinceLastReport >= 1)
			{
				// Example: 150000 bytes over 3 seconds adds a sample of 50000.
				transferRateHistory.Add(transferredSinceLastEstimate / secondsSinceLastReport); // Byte/sec
				// Max four measurements per calculation
				if (transferRateHistory.Count > 4)
				{
					transferRateHistory.RemoveAt(0);
				}

				// Calculate average speed
				bytesUploadedPerSecond = (long)transferRateHistory.Average(bps => bps); // Byte/sec

				// With samples 40000, 60000, 50000 and 50000 the average is 50000, and 1000000
				// bytes left gives 20 seconds; at zero speed the previous estimate stands.
				if (bytesUploadedPerSecond > 0)
				{
					timeLeftOfUpload = (totalSize - doneSize) / bytesUploadedPerSecond;
				}

				// Both marks move only when a sample is taken, so the next sample covers
				// everything since this one.
				lastCalculatedTimestamp = nowSeconds;
				lastCalculatedBytesTransferred = doneSize;
			}

			// Stop timer only if the upload is complete
			if (uploadSpeedCalculationTimer != null)
			{
				// The timer stops itself once completed bytes reach the total; with both at zero
				// this already holds, so it stops on its first tick.
				if (TransferTotalCompletionSize >= TransferTotalSize)
				{
					uploadSpeedCalculationTimer.Stop();
					uploadSpeedCalculationTimer.Dispose();
					uploadSpeedCalculationTimer = null;
				}
			}

			// Raised on every tick, whether or not a sample was taken.
			NotifyUploadCountChanged();
		}

		///<summary>
		/// Starts the cloud storage engine
		///</summary>
		public void Start(AmazonCredentials credentials)
		{
			// Kept for the bucket name and key generation used by the request builders.
			this.credentials = credentials;

			cloudClient = new AmazonS3Client(credentials.GetSessionCredentials(), new AmazonS3Config
			{
				ServiceURL = credentials.GetEndpoint(),
				ForcePathStyle = true
			});

			// When paused, the queues are not built, so the queueing methods create no tasks until
			// InitiateTaskQueues runs.
			if (controller.account.IsPaused)
			{
				log.Info("CloudStorageEngine: Startup with state Paused.");
				return;
			}

			log.Info("CloudStorageEngine: Ready to upload existing and forthcoming camera files.");
			InitiateTaskQueues();
			// Files already in the folder are queued, with event files counted into totalSize.
			UploadAvailableFiles(monitorFolder, true);
		}

		/// <summary>
		/// Resumes after Stop. The queues and the token are rebuilt before anything is queued,
		/// because the old token is already cancelled and tasks created with it would never run.
		/// Paths held while paused are queued again; a path already counted is not counted again.
		/// </summary>
		public void Restart()
		{
			lock (shutdownLockObject)
			{
				if (IsShutdown)
				{
					try
					{
						IsShutdown = false;
						// Queues are rebuilt with the current throttle limit before any path is
						// queued.
						InitiateTaskQueues();
						ResetCancellationToken();
						// Files still on disk are queued without adding their size again.
						UploadAvailableFiles(monitorFolder, false);
						lock (pausedUploadsList)
						{
							foreach (string path in pausedUploadsList)
							{
								// A path deferred by its task was counted when it was first queued.
								bool counted;
								lock (uploadCountLock) counted = uploadProgressReports.ContainsKey(path);
								QueueUploadRequest(path, !counted);
							}

							pausedUploadsList.Clear();
						}
						// Rates measured before the stop would otherwise still weigh on the
						// average.
						transferRateHistory.Clear();
					}
					catch (Exception e)
					{
						log.Error(e.Message);
					}
				}
				else
				{
					log.Debug("CloudStorageEngine: Resume has already been called..");
				}
			}
		}

		/// <summary>
		/// Returns number of threads needed, based on the maximum upload speed
		/// </summary>
		/// <returns>Maximum number of threads needed</returns>
		int maxNofThreadsFromBytesPerSecond(long bytesPerSecond)
		{
			// Maps the throttle limit to a thread count: 45000 bytes/s gives 3, 200000 gives 5,
			// anything from 260000 up gives 6, and 0 gives the maximum.
			var maxNofThreads = MAX_CONCURRENT_UPLOADS;

			if (bytesPerSecond == 0)
			{
				maxNofThreads = MAX_CONCURRENT_UPLOADS;
			}
			else if (bytesPerSecond < 30000)
			{
				maxNofThreads = 2;
			}
			else if (bytesPerSecond < 60000)
			{
				maxNofThreads = 3;
			}
			else if (bytesPerSecond < 110000)
			{
				maxNofThreads = 4;
			}
			else if (bytesPerSecond < 260000)
			{
				maxNofThreads = 5;
			}
			else if (bytesPerSecond < 510000)
			{
				maxNofThreads = 6;
			}
			else if (bytesPerSecond < 1010000)
			{
				maxNofThreads = 6;
			}
			else if (bytesPerSecond < 2010000)
			{
				maxNofThreads = 6;
			}
			else if (bytesPerSecond < 4010000)
			{
				maxNofThreads = 6;
			}
			else
			{
				maxNofThreads = 6;
			}

			// Keeps any branch from exceeding the scheduler cap.
			if (maxNofThreads > MAX_CONCURRENT_UPLOADS)
			{
				maxNofThreads = MAX_CONCURRENT_UPLOADS;
			}


			return maxNofThreads;
		}

		/// <summary>
		/// Returns number of threads needed, based on the measured average upload speed
		/// </summary>
		/// <param name="bytesPerSecond">The measured (average) upload speed</param>
		/// <returns></returns>
		int minNofThreadsFromMeasuredUploadSpeed(long bytesPerSecond)
		{
			// Scales linearly from a 50000 bytes/s reference: 100000 gives 12, and any result of 3
			// or less is raised to 3.
			var nofThreads = (int)((double)bytesPerSecond / (50000.0 /* Average upload speed */) * MAX_CONCURRENT_UPLOADS);

			if (nofThreads <= 3)
			{
				nofThreads = 3;
			}

			return nofThreads;
		}

		/// <summary>
		/// Builds a fresh scheduler on each call, so a call from Restart picks up the current
		/// throttle; the earlier queues are replaced.
		/// </summary>
		public void InitiateTaskQueues()
		{

			var maxNofThreads = maxNofThreadsFromBytesPerSecond(ThrottledStream.MaximumBytesPerSecond);
			scheduler = new QueuedTaskScheduler(TaskScheduler.Default, maxNofThreads);
			// Queue 0 holds allocations and manifests, queue 1 event files; the scheduler serves
			// lower-numbered queues first.
			allocationsQueue = scheduler.ActivateNewQueue(0);
			uploadsQueue = scheduler.ActivateNewQueue(1);
			IsInitialized = true;
		}

		private void UploadAvailableFiles(string folder, bool increaseCount)
		{
			log.Debug("UploadAvailableFiles. monitorFolder:" + monitorFolder);
			// Lists monitorFolder, creating it first so GetFiles does not throw on a missing
			// folder.
			if (!Directory.Exists(monitorFolder))
			{
				Directory.CreateDirectory(monitorFolder);
			}

			var entries = Directory.GetFiles(monitorFolder);
			// Sorted by name so files are queued in name order.
			Array.Sort(entries);
			foreach (string path in entries)
			{
				log.Debug("UploadAvailableFiles. Found:" + path);
				QueueUploadRequest(path, increaseCount);
			}
		}

		public void NotifyWillReceiveCount(int count)
		{
			lock (uploadCountLock)
			{
				// Stored under the counter lock because the completion check reads it there.
				willReceiveCount = count;
			}
			NotifyUploadCountChanged();
		}

		public void IncreaseTotalSize(string path)
		{
			lock (uploadCountLock)
			{
				// FileInfo.Length throws if the file is gone, and QueueUploadRequest then catches
				// it and stops the engine.
				var fi = new FileInfo(path);
				totalSize += fi.Length;
				var fup = new FileUploadProgress(path);
				fup.TotalBytes = fi.Length;
				uploadProgressReports[path] = fup;
				// Raised while the lock is held; the completion check locks uploadCountLock again,
				// which Monitor allows on the same thread.
				NotifyUploadCountChanged();
			}
		}

		public void CalculateCompletionSize()
		{
			lock (uploadCountLock)
			{
				// Recomputed from every entry, finished ones included: a finished 500-byte file
				// and 200 of 800 bytes give 700.
				long sum = 0;
				foreach (var kvp in uploadProgressReports)
				{
					FileUploadProgress fup = kvp.Value;
					sum += fup.BytesTransferred;
				}

				doneSize = sum;
			}
			NotifyUploadCountChanged();
		}

		public void NotifyUploadCountChanged()
		{
			// The completion check runs first and may reset the counters, so the event raised
			// after it can report zeros.
			NotifyMixpanelThatSessionIsComplete();

			if (OnUploadCountChanged != null)
			{
				OnUploadCountChanged(this, new UploadCountChangedArgs(doneCount, TransferTotalSize, doneSize, bytesUploadedPerSecond, timeLeftOfUpload));
			}

		}

		private void NotifyMixpanelThatSessionIsComplete()
		{
			// Upload complete
			lock (uploadCountLock)
			{
				// A session ends only when no more files are announced and the counted bytes are
				// all done; the positive checks keep an empty session from firing.
				if (willReceiveCount == 0 && doneSize > 0 && TransferTotalSize > 0 && doneSize >= TransferTotalSize)
				{
					// Seconds since the first event file was queued.
					uint timeTakenSec = TimeHelper.UnixTimestamp() - UploadStartedTimestamp;

					// avg_speed is done bytes per second, e.g. 2000000 bytes in 100 seconds gives
					// 20000.
					var data = new Dictionary<string, object>
					{ 
						{ "time_taken", timeTakenSec },
						{ "tar_files", TransferTotalCompletionCount },
						{ "size", TransferTotalSize },
						{ "avg_speed", (double)TransferTotalCompletionSize / timeTakenSec },
						{ "reason", controller.account.IsPaused ? "paused" : "complete" }
					};
					MixpanelHelper.Track("client_upload_session_complete", data); 

					// Clearing the counters starts the next session from zero and stops this event
					// firing again for the same bytes.
					ResetCounters();
				}
			}
		}

		/// <summary>
		/// willReceiveCount is left as it is.
		/// </summary>
		public void ResetCounters()
		{
			lock (uploadCountLock)
			{
				doneCount = 0;
				doneSize = 0;
				totalSize = 0;
				UploadStartedTimestamp = 0;
				uploadProgressReports.Clear();
			}
		}

		///<summary>
		/// Queues a new file for upload, dispatching correctly based on the filename
		///</summary>
		public void QueueUploadRequest(string path, bool increaseCount)
		{
			try
			{
				// After Stop, paths are parked for Restart instead of being queued.
				if (!IsShutdown)
				{
					// Each prefix test is independent; allocation and manifest files share the
					// allocation queue.
					if (allocationRegex.IsMatch(Path.GetFileNameWithoutExtension(path)))
					{
						QueueUploadAllocation(path);
					}
					if (manifestRegex.IsMatch(Path.GetFileNameWithoutExtension(path)))
					{
						QueueUploadAllocation(path);
					}
					if (uploadFileRegex.IsMatch(Path.GetFileNameWithoutExtension(path)))
					{
						// Only event files start the session clock.
						if (UploadStartedTimestamp == 0)
						{
							UploadStartedTimestamp = TimeHelper.UnixTimestamp();
						}
						QueueUploadFile(path, increaseCount);
					}
				}
				else
				{
					DeferUpload(path);
				}
			}
			catch (Exception)
			{
				// Any error while queueing, such as a file vanishing before its size is read,
				// stops the engine, so later paths get parked.
				Stop();
			}
		}

		private void QueueUploadAllocation(string path)
		{
			// Null until InitiateTaskQueues has run, e.g. after starting paused.
			if (allocationsQueue != null)
			{
				lock (shutdownLockObject)
				{
					lock (allocationsQueue)
					{
						// The flag is checked under shutdownLockObject, which Stop also holds
						// while setting it, so no task is created once Stop has begun.
						if (!IsShutdown)
						{
							// If the token is cancelled before the task starts, the task ends as
							// Canceled without running, but the continuation still runs and keeps
							// the counter balanced.
							Task task = Task.Factory.StartNew(() => { UploadAllocation(path, shutdownToken); }, shutdownToken, TaskCreationOptions.None, allocationsQueue);
							task.ContinueWith(result =>
							{
								UnregisterUploadTask(result, task);
							});
							Interlocked.Increment(ref scheduledRunningTaskCounter);
							log.Debug("CloudStorageEngine: scheduledRunningTaskCounter (inc): " + scheduledRunningTaskCounter);
						}
					}
				}
			}
		}

		private void QueueUploadFile(string path, bool increaseCount)
		{
			if (uploadsQueue != null)
			{
				// The first queued event file starts the speed timer.
				if (uploadSpeedCalculationTimer == null)
				{
					StartUploadSpeedCalculation();
				}

				// Retries pass false so a file's size is only added once.
				if (increaseCount)
				{
					IncreaseTotalSize(path);
				}

				// Same lock order and shutdown check as QueueUploadAllocation.
				lock (shutdownLockObject)
				{
					lock (uploadsQueue)
					{
						if (!IsShutdown)
						{
							Task task = Task.Factory.StartNew(() => { UploadFile(path, shutdownToken); }, shutdownToken, TaskCreationOptions.None, uploadsQueue);
							task.ContinueWith(result =>
							{
								UnregisterUploadTask(result, task);
							});
							Interlocked.Increment(ref scheduledRunningTaskCounter);
							log.Debug("CloudStorageEngine: scheduledRunningTaskCounter (inc): " + scheduledRunningTaskCounter);
						}
					}
				}
			}
		}

		private void UnregisterUploadTask(Task result, Task task)
		{
			Interlocked.Decrement(ref scheduledRunningTaskCounter);
			log.Debug("CloudStorageEngine: scheduledRunningTaskCounter (dec): " + scheduledRunningTaskCounter);
		}

		private void DeferUpload(string path)
		{
			lock (pausedUploadsList)
			{
				pausedUploadsList.Add(path);
			}
		}

		///<summary>
		/// Performs the upload of allocations requested as a task in the allocation taskqueue
		///</summary>
		private void UploadAllocation(string path, CancellationToken token)
		{
			// A paused account parks the path and ends the task normally, so the counter drops as
			// for any finished task.
			if (controller.account.IsPaused)
			{
				log.Debug("Defering upload of allocation: " + Path.GetFileName(path));
				DeferUpload(path);
				return;
			}
			try
			{
				log.Debug("Uploading allocation: " + Path.GetFileName(path));
				PutObjectRequest request = CreateAllocationUploadRequest(path);
				// The token is only checked here; a PutObject already underway is not interrupted
				// by it.
				if (token.IsCancellationRequested)
				{
					DeferUpload(path);
					token.ThrowIfCancellationRequested();
				}
				cloudClient.PutObject(request);
				// Counts and deletes the local file only after PutObject returns without throwing.
				UploadSucceeded(path, request.Key);
			}
			catch (AmazonS3Exception e)
			{
				// Each transfer or disk error re-queues the same path at once.
				AllocationUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (AmazonClientException e)
			{
				AllocationUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (AmazonServiceException e)
			{
				AllocationUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (System.Net.WebException e)
			{
				AllocationUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (IOException e)
			{
				AllocationUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (OperationCanceledException)
			{
				// Swallowed so the task ends normally; the path was parked before the throw.
				log.Debug("CloudStorageEngine: CancellationIsRequested, calling ThrowIfCancellationRequested");
			}
			catch (Exception e)
			{
				// Other errors are only logged, so the path is neither retried nor parked.
				log.Error("Caught general exception when uploading allocation: " + e);
			}
		}


		///<summary>
		/// Performs the upload of a file requested as a task in the upload taskqueue
		///</summary>
		private void UploadFile(string path, CancellationToken token)
		{
			if (controller.account.IsPaused)
			{
				log.Debug("Defering upload of file: " + Path.GetFileName(path));
				DeferUpload(path);
				return;
			}
			// A missing file ends the task without counting it as done.
			if (!File.Exists(path))
			{
				// This may happen if multiple upload requests are made on the same file
				log.Warn("WARNING: Tried to upload a file that does not exist!");
				return;
			}
			try
			{
				log.Debug("Uploading file: " + Path.GetFileName(path));
				PutObjectRequest request = CreateFileUploadRequest(path);
				if (token.IsCancellationRequested)
				{
					// The request will not be sent, so its open stream is closed here.
					request.InputStream.Dispose();
					DeferUpload(path);
					token.ThrowIfCancellationRequested();
				}
				cloudClient.PutObject(request);
				UploadSucceeded(path, request.Key);
			}
			catch (AmazonS3Exception e)
			{
				FileUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (AmazonClientException e)
			{
				FileUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (AmazonServiceException e)
			{
				FileUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (System.Net.WebException e)
			{
				FileUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (IOException e)
			{
				FileUploadFailed(path, e);
				log.Debug(e.ToString());
			}
			catch (OperationCanceledException)
			{
				log.Debug("CloudStorageEngine: CancellationIsRequested, calling ThrowIfCancellationRequested");
			}
			catch (Exception e)
			{
				log.Error("Caught general exception when uploading file: " + e);
			}
		}

		///<summary>
		/// Creates a S3 request for uploading an allocation file
		///</summary>
		private PutObjectRequest CreateAllocationUploadRequest(string path)
		{
			PutObjectRequest toReturn = new PutObjectRequest();
			// 10 seconds for each read or write on the connection and 3 hours for the whole
			// request.
			toReturn.ReadWriteTimeout = TimeSpan.FromMilliseconds(CLOUD_READWRITE_TIMEOUT);
			toReturn.Timeout = TimeSpan.FromMilliseconds(CLOUD_TIMEOUT);
			// The SDK reads the file itself and no progress handler is attached, so allocations
			// never add to doneSize.
			toReturn.FilePath = path;
			toReturn.BucketName = credentials.GetBucketName();
			string key = credentials.GenerateAllocationKey(Path.GetFileName(path));
			log.Debug("Uploading " + path + " using the Amazon key " + key);
			toReturn.Key = key;
			return toReturn;

		}

		///<summary>
		/// Creates a S3 request for uploading a file
		///</summary>
		private PutObjectRequest CreateFileUploadRequest(string path)
		{
			PutObjectRequest toReturn = new PutObjectRequest();
            toReturn.ReadWriteTimeout = TimeSpan.FromMilliseconds(CLOUD_READWRITE_TIMEOUT);
            toReturn.Timeout = TimeSpan.FromMilliseconds(CLOUD_TIMEOUT);

			// Event files are sent through ThrottledStream, which exposes the path the progress
			// callback looks up.
			ThrottledStream myStream = new ThrottledStream(path);
			toReturn.InputStream = myStream;
			toReturn.BucketName = credentials.GetBucketName();
			toReturn.Key = credentials.GenerateUploadKey(Path.GetFileName(path));
			// The capture time is taken from the file name and sent as object metadata.
			string recordingStartedDateTimeRTC = PhotoHelper.getDateFromFileName(Path.GetFileName(path));
            toReturn.Metadata.Add("x-amz-meta-taken-at-rtc", recordingStartedDateTimeRTC);
            // Version 3 of the SDK raises progress with the client as sender, so the request is
            // handed on as the sender the callback reads.
            toReturn.StreamTransferProgress += (client, progress) => UploadProgressCallback(toReturn, progress);

			// FileInfo is used only for the logged size; the key is generated again just for the
			// message.
			FileInfo fileInfo = new FileInfo(path);
			log.Debug("Uploading " + fileInfo.Length + " bytes from file " + path + " using the Amazon key " + credentials.GenerateUploadKey(Path.GetFileName(path)));
			return toReturn;
		}

		/// <summary>
		/// Copies the SDK's percent and byte counts into the path's record, creating it if missing,
		/// then recomputes doneSize; the sender must be the PutObjectRequest built in
		/// CreateFileUploadRequest.
		/// </summary>
		void UploadProgressCallback(object sender, StreamTransferProgressArgs args)
		{
			lock (uploadCountLock)
			{
				var myStream = (ThrottledStream)((PutObjectRequest)sender).InputStream;
				var uploadProgress = uploadProgressReports.ContainsKey(myStream.FilePath) ? uploadProgressReports[myStream.FilePath] : new FileUploadProgress(myStream.FilePath);
				uploadProgress.UploadProgress = args.PercentDone;
				uploadProgress.BytesTransferred = args.TransferredBytes;
				uploadProgress.TotalBytes = args.TotalBytes;
				uploadProgressReports[myStream.FilePath] = uploadProgress;
			}

			// Update UI Event
			CalculateCompletionSize();
		}

		///<summary>
		/// Callback when an upload succeeds; deletes the local copy of the uploaded file
		///</summary>
		public void UploadSucceeded(string path, string key)
		{
			uploadedFiles.Add(key);
			lock (uploadCountLock)
			{
				// Only paths with a progress record are counted: doneCount rises for .tar files,
				// and the record is set to fully transferred so doneSize includes the whole file
				// even if the last progress report was partial.
				if (uploadProgressReports.ContainsKey(path))
				{
					if (path.EndsWith(".tar"))
					{
						doneCount++;
					}
					if (uploadProgressReports.ContainsKey(path))
					{
						var uploadProgress = uploadProgressReports[path];
						uploadProgress.UploadProgress = 100;
						uploadProgress.BytesTransferred = uploadProgress.TotalBytes;
						uploadProgressReports[path] = uploadProgress;
					}
				}
			}

			// The local copy is erased for every successful upload, counted or not.
			controller.LocalStorageEngine.EraseFile(path);

			log.Info("Upload succeeded of " + Path.GetFileName(path));
		}

		///<summary>
		/// Callback for when allocation uploads failed; retry sending the offending allocation
		///</summary>
		public void AllocationUploadFailed(string path, Exception e)
		{
			// Retries right away, with no delay and no attempt limit.
			log.Error("Upload failed of " + path + ", retrying.");
			// Also keep uploadCount and doneCount as-is
			QueueUploadAllocation(path);
			// Only S3 service errors are examined for token problems.
			if (e is AmazonS3Exception)
			{
				CloudClientFailed(e as AmazonS3Exception);
			}
		}

		///<summary>
		/// Callback for when file uploads failed; retry sending the offending file
		///</summary>
		public void FileUploadFailed(string path, Exception e)
		{
			log.Error("Upload failed of " + path + ", retrying.");
			// Also keep uploadCount and doneCount as-is
			QueueUploadFile(path, false); // increaseCount = false
			if (e is AmazonS3Exception)
			{
				CloudClientFailed(e as AmazonS3Exception);
			}
		}

		///<summary>
		/// Callback for when a service-level failure signifies the client is not to be trusted; report to the controller to retry authentication
		///</summary>
		private void CloudClientFailed(AmazonS3Exception e)
		{
			// Based on the reference: http://docs.aws.amazon.com/AmazonS3/latest/API/ErrorResponses.html#ErrorCodeList
			if (e.ErrorCode != null)
			{
				// Codes are compared in lower case, so "ExpiredToken" matches and raises
				// OnInvalidCredentials; any other code is only logged.
				var errorCode = e.ErrorCode.ToLower();
				if (errorCode.Equals("invalidtoken") ||
					errorCode.Equals("expiredtoken") ||
					errorCode.Equals("tokenrefreshrequired") ||
					errorCode.Equals("requesttimetooskewed"))
				{
					log.Warn("AmazonS3 User token is invalid, trying to resolve it..");
					RaiseInvalidCredentials();
				}
				else
				{
					log.Warn("AmazonS3 User token is invalid for an unknown reason.");
				}
			}
			else
			{
				log.Warn("Fatal AmazonS3 Token Erroc.");
			}
		}
		private void RaiseInvalidCredentials()
		{
			if (OnInvalidCredentials != null)
			{
				OnInvalidCredentials(this, new EventArgs());
			}
		}

		/// <summary>
		/// Runs once per shutdown; the flag set under shutdownLockObject makes later calls only log
		/// until Restart clears it.
		/// </summary>
		public void Stop(Action<bool> delayedCallback = null)
		{
			lock (shutdownLockObject)
			{
				if (!IsShutdown)
				{
					try
					{
						// Setting the flag first stops new tasks being created, cancelling the
						// token then drops tasks not yet started, and the cleanup timer waits for
						// the rest before the callback.
						IsShutdown = true;
						shutdownCompletedAction = delayedCallback;
						log.Info("CloudStorageEngine: Shutting down..");

						if (uploadSpeedCalculationTimer != null)
						{
							uploadSpeedCalculationTimer.Stop();
							uploadSpeedCalculationTimer.Dispose();
							uploadSpeedCalculationTimer = null;
						}

						log.Debug("CloudStorageEngine: ShutdownTokenSource.Cancel called");
						// Order the shutdown of the upload queue
						shutdownTokenSource.Cancel();

						// Start timer when cloud storage engine are safely shutdown but before cancelling tasks has completed
						StartShutdownCleanupTimer();

						log.Debug("CloudStorageEngine: Stop returning..");
					}
					catch (Exception e)
					{
						log.Error(e.Message);
					}
				}
				else
				{
					log.Debug("CloudStorageEngine: Stop has already been called..");
				}
			}
		}

		/// <summary>
		/// AutoReset is false, so each tick re-arms the timer itself and ticks never overlap.
		/// </summary>
		private void StartShutdownCleanupTimer()
		{
			shutdownDateTime = DateTime.Now;
			shutdownCleanupTimer = new Timer
			{
				Interval = 1000, // Fires every second
				AutoReset = false
			};
			shutdownCleanupTimer.Elapsed += ShutdownCleanupTimer_WaitTick;
			shutdownCleanupTimer.Start();
		}

		private void StopShutdownCleanupTimer()
		{
			shutdownCleanupTimer.Stop();
			shutdownCleanupTimer.Elapsed -= ShutdownCleanupTimer_WaitTick;
			shutdownCleanupTimer.Dispose();
			shutdownCleanupTimer = null;
		}

		private void ShutdownCleanupTimer_WaitTick(Object sender, System.Timers.ElapsedEventArgs e)
		{
			if (shutdownCleanupTimer != null)
			{
				// Example: at 90 seconds with 2 tasks left the callback gets true; reaching 0
				// earlier gives false.
				if (scheduledRunningTaskCounter > 0 && DateTime.Now.Subtract(shutdownDateTime).TotalMilliseconds >= SHUTDOWNCLEANUP_TIMEOUT)
				{
					log.Warn("CloudStorageEngine: Shutdown timed out, signaling shutdown complete anyway..");
					log.Warn("CloudStorageEngine: " + scheduledRunningTaskCounter + " tasks probably didn't finish.");

					StopShutdownCleanupTimer();

					RaiseEngineShutdownCompleted(true);
				}
				else if (scheduledRunningTaskCounter <= 0)
				{
					log.Info("CloudStorageEngine: Shutdown and cleanup successfully completed");
					StopShutdownCleanupTimer();

					RaiseEngineShutdownCompleted(false);
				}
				else
				{
					// Check again in a second
					log.Info("CloudStorageEngine: Waiting for tasks to complete, " + scheduledRunningTaskCounter + " left.");
					shutdownCleanupTimer.Start();
				}
			}
			else
			{
				log.Debug("CloudStorageEngine: timer is disabled, ignoring tick event");
			}
		}

		private void RaiseEngineShutdownCompleted(bool timeout)
		{
			// Cleared after use so the callback fires at most once per Stop.
			if (shutdownCompletedAction != null)
			{
				shutdownCompletedAction(timeout);
				shutdownCompletedAction = null;
			}
		}

		///<summary>
		/// Performs cleanup in preparation for this object's garbage collection
		///</summary>
		public void Dispose()
		{
			// Errors from disposing the client are swallowed.
			try
			{
				if (cloudClient != null)
				{
					cloudClient.Dispose();
				}
			}
			catch (Exception)
			{
				// Do nothing..
			}
		}
	}
}
