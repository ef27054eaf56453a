/*
 * Runs real threads, timers and a file monitor, then checks from the test thread their timing, the
 * order of their callbacks and how they shut down. Two small subclasses record what the base
 * classes call back: one signals when its worker thread exits, and the other counts task runs and
 * timer ticks and can be made to throw. Callbacks can arrive on other threads, so results gather
 * in synchronized ArrayLists, and the tests poll them with TestUtil.WaitFor or wait on events.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using PeldeRia.Threading;
using Xunit;

namespace PeldeRia.Tests
{
	public class ThreadingTests
	{
		class ExitingWorker : WorkerThread
		{
			/// <summary>
			/// Set from OnExitThread, so once Stop returns, a zero-length wait shows whether the
			/// exit callback has already run.
			/// </summary>
			public ManualResetEvent Exited = new ManualResetEvent(false);
			public override void OnExitThread()
			{
				Exited.Set();
			}
		}

		class ScheduledTask : TaskMgr
		{
			public int Runs, Ticks;
			public bool Fail;
			public override void OnTimer(object objSender)
			{
				// Ticks rises only after the base tick returns, so a nonzero count means at least
				// one whole tick has finished, including any run it started.
				base.OnTimer(objSender);
				Ticks++;
			}
			public override DateTime OnTask()
			{
				Runs++;
				if (Fail)
					throw new Exception("task failed");
				// An hour ahead keeps the task from running again on its own, so a second run
				// within the test can only come from Refresh.
				return DateTime.Now.AddHours(1);
			}
			public override int GetErrorRetryTime()
			{
				// A short fixed retry time lets the failing-task test see a second run while it
				// polls.
				return 500;
			}
		}

		[Fact]
		public void WorkerThreadRunsUntilStopAndThenExits()
		{
			ExitingWorker worker = new ExitingWorker();
			Assert.True(worker.Start());
			Assert.True(worker.IsRunning());
			Assert.False(worker.Exited.WaitOne(100));
			worker.Stop();
			Assert.True(worker.Exited.WaitOne(0));
			Assert.False(worker.IsRunning());
		}

		[Fact]
		public void TimerThreadTicksAfterFirstIntervalThenEveryInterval()
		{
			ArrayList ticks = ArrayList.Synchronized(new ArrayList());
			TimerThread timer = new TimerThread();
			timer.FirstInterval = 400;
			timer.Interval = 100;
			timer.TimerEvent += sender => ticks.Add(DateTime.Now);
			DateTime start = DateTime.Now;
			Assert.True(timer.Start());
			Assert.True(TestUtil.WaitFor(() => ticks.Count >= 3));
			timer.Stop();
			int nTicks = ticks.Count;
			// The asserts read the intervals as milliseconds: the first tick must come at least
			// 350 ms after start, 50 ms under 400, and ticks two and three at least 80 ms apart,
			// 20 ms under 100.
			Assert.True(((DateTime)ticks[0] - start).TotalMilliseconds >= 350);
			Assert.True(((DateTime)ticks[2] - (DateTime)ticks[1]).TotalMilliseconds >= 80);
			// Three intervals of quiet; an unchanged count shows that Stop halted the ticks.
			Thread.Sleep(300);
			Assert.Equal(nTicks, ticks.Count);
			Assert.False(timer.IsRunning());
		}

		[Fact]
		public void ReqThreadHandlesRequestsInOrder()
		{
			ArrayList events = ArrayList.Synchronized(new ArrayList());
			ManualResetEvent timedOut = new ManualResetEvent(false);
			ReqThread thread = new ReqThread();
			thread.StartEvent += sender => events.Add("start");
			thread.RequestEvent += (sender, req) => events.Add(req);
			thread.TimeoutEvent += sender => timedOut.Set();
			thread.StopEvent += sender => events.Add("stop");
			// Adding a request before Start is expected to throw.
			Assert.ThrowsAny<Exception>(() => thread.AddRequest("early"));

			Assert.True(thread.Start());
			for (int i = 1; i <= 5; i++)
				thread.AddRequest(i);
			// The six entries are the start event and the five requests, and "stop" is added only
			// by Stop below, so the final array also checks FIFO order.
			Assert.True(TestUtil.WaitFor(() => events.Count == 6));
			Assert.True(timedOut.WaitOne(20000));
			thread.Stop();
			Assert.Equal(new object[] { "start", 1, 2, 3, 4, 5, "stop" }, events.ToArray());
		}

		[Fact]
		public void RemoveRequestOnAnEmptyQueueGivesFalse()
		{
			ReqQueue queue = new ReqQueue();
			object req = "kept";
			// An empty queue gives false and leaves the ref argument unchanged.
			Assert.False(queue.RemoveRequest(ref req));
			Assert.Equal("kept", req);
		}

		[Fact]
		public void TaskRunsOnStartAndAgainOnRefresh()
		{
			ScheduledTask task = new ScheduledTask();
			task.Start();
			try
			{
				Assert.True(task.ReadyStatus.Wait(20000));
				Assert.Equal(1, task.Runs);
				// NextTime follows OnTask's one-hour result, and 59 minutes leaves slack for the
				// time already spent.
				Assert.True(task.NextTime > DateTime.Now.AddMinutes(59));
				// a Refresh made during a run is dropped, so it waits for the run's tick to end
				Assert.True(TestUtil.WaitFor(() => task.Ticks > 0));
				task.Refresh();
				Assert.True(TestUtil.WaitFor(() => task.Runs == 2));
			}
			finally
			{
				task.Dispose();
			}
		}

		[Fact]
		public void FailingTaskIsRetriedAndLeavesReadyUnset()
		{
			ScheduledTask task = new ScheduledTask();
			task.Fail = true;
			task.Start();
			try
			{
				Assert.True(TestUtil.WaitFor(() => task.Runs >= 2));
				// While runs keep failing, ReadyStatus stays unset, and the short wait only
				// samples it.
				Assert.False(task.ReadyStatus.Wait(10));
				task.Fail = false;
				Assert.True(task.ReadyStatus.Wait(20000));
			}
			finally
			{
				task.Dispose();
			}
		}

		[Fact]
		public void FileMonitorSkipsLinesThenReportsNewOnes()
		{
			Encoding big5 = Encoding.GetEncoding(950);
			string file = Path.Combine(TestUtil.TempDir(), "mod.txt");
			File.WriteAllText(file, "中文\r\nb\r\nc\r\n", big5);
			ArrayList lines = ArrayList.Synchronized(new ArrayList());
			FileMonitor monitor = new FileMonitor(file);
			monitor.ReadEvent += (sender, date, nCount, line) => lines.Add(nCount + ":" + line);
			Assert.True(monitor.Start(DateTime.MinValue, 2));
			try
			{
				Assert.True(TestUtil.WaitFor(() => lines.Count == 1));
				// a line whose CRLF is not written yet is left for a later pass
				File.AppendAllText(file, "第", big5);
				// The pause gives the monitor passes over the unfinished line, and the expected
				// "4:第四" shows that the line was held back and joined with the rest.
				Thread.Sleep(300);
				File.AppendAllText(file, "四\r\ne\r\n", big5);
				Assert.True(TestUtil.WaitFor(() => lines.Count == 3));
			}
			finally
			{
				monitor.Stop();
			}
			Assert.Equal(new[] { "3:c", "4:第四", "5:e" }, lines.ToArray());
			Assert.False(monitor.IsRunning());
		}

		[Fact]
		public void FileMonitorWaitsAfterAFailedReadAndReportsNoLineTwice()
		{
			string file = Path.Combine(TestUtil.TempDir(), "mod.txt");
			File.WriteAllText(file, "a\r\nb\r\n");
			ArrayList lines = ArrayList.Synchronized(new ArrayList());
			FileMonitor monitor = new FileMonitor(file);
			monitor.ReadEvent += (sender, date, nCount, line) => lines.Add(nCount + ":" + line);
			Assert.True(monitor.Start());
			try
			{
				Assert.True(TestUtil.WaitFor(() => lines.Count == 2));
				// a writer holding the file alone makes the monitor's next opens fail
				using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
					Thread.Sleep(300);
				File.AppendAllText(file, "c\r\n");
				// Waiting for at least three lets a duplicate appear before the final equality
				// check, which proves a and b were not read again after the failed opens.
				Assert.True(TestUtil.WaitFor(() => lines.Count >= 3));
				using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
				{
					Thread.Sleep(300);
					DateTime start = DateTime.Now;
					// Stop is timed while the file is still locked, so it must not sit out the
					// monitor's wait after a failed read.
					monitor.Stop();
					Assert.True((DateTime.Now - start).TotalMilliseconds < 2000);
				}
			}
			finally
			{
				// This runs again after the Stop above, so a repeated Stop is expected to be
				// harmless.
				monitor.Stop();
			}
			Assert.Equal(new[] { "1:a", "2:b", "3:c" }, lines.ToArray());
		}
	}
}
