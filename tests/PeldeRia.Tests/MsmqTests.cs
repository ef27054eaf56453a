/*
 * Tests MQHelper, the MSMQLogger and MSMQAlert sinks, MQMonitor and MQMonitor2 against
 * MessageQueue, whose queues live in one static dictionary keyed by path with case ignored.
 * NewQueue gives each test a unique private path, so tests never see each other's messages. Drain
 * empties a queue and returns "label:body" for each message.
 */
using System;
using System.Collections;
using System.Messaging;
using PeldeRia.Log;
using PeldeRia.MSMQ;
using Xunit;

namespace PeldeRia.Tests
{
	public class MsmqTests : IDisposable
	{
		public void Dispose()
		{
			Logger.Fini();
		}
		static string NewQueue()
		{
			return @".\private$\" + Guid.NewGuid().ToString("N");
		}
		static string[] Drain(string strQueue)
		{
			ArrayList list = new ArrayList();
			MessageQueue queue = new MessageQueue(strQueue);
			while (true)
			{
				try
				{
					// On an empty queue a zero timeout makes Receive throw IOTimeout at once,
					// which ends the loop.
					Message msg = queue.Receive(TimeSpan.Zero);
					list.Add(msg.Label + ":" + msg.Body);
				}
				catch (MessageQueueException)
				{
					return (string[])list.ToArray(typeof(string));
				}
			}
		}

		[Fact]
		public void SentMessageIsReceivedWithItsLabelAndBody()
		{
			string strQueue = NewQueue();
			MQHelper.SendNativeMessage(strQueue, "L", "body");
			// The upper-case path reaches the same queue, since names ignore case.
			Assert.Equal(new[] { "L:body" }, Drain(strQueue.ToUpper()));
		}

		[Fact]
		public void UnreceivedMessageLeavesANegativeAcknowledgement()
		{
			string strQueue = NewQueue(), strAck = NewQueue();
			MQHelper.SendNativeMessage(strQueue, strAck, 1, "late", "body");
			// Waits up to 20 seconds for the expiry timer to drop the unreceived message and send
			// one carrying its label to the acknowledgement queue.
			Message nack = new MessageQueue(strAck).Receive(TimeSpan.FromSeconds(20));
			Assert.Equal("late", nack.Label);
			Assert.Empty(Drain(strQueue));
		}

		[Fact]
		public void MsmqLoggerSendsTheEntriesItShould()
		{
			string all = NewQueue(), errors = NewQueue();
			Logger.SetConfig("<Logger><Sink Assembly='PeldeRia' Type='PeldeRia.Log.MSMQLogger'><Queue>" + all +
				"</Queue><ApplicationName>App</ApplicationName></Sink>" +
				"<Sink Assembly='PeldeRia' Type='PeldeRia.Log.MSMQLogger'><Queue>" + errors + "</Queue><ErrorOnly>1</ErrorOnly></Sink>" +
				"<Sink Assembly='PeldeRia' Type='PeldeRia.Log.MSMQLogger'/></Logger>");
			Logger.LogInfo("i");
			Logger.LogError("e");
			// The first sink labels messages with its ApplicationName, the ErrorOnly sink with
			// PeldeRia.MSMQLogger and gets only the error, and the sink with no Queue does not
			// stop the others.
			Assert.Equal(new[] { "App:i", "App:e" }, Drain(all));
			Assert.Equal(new[] { "PeldeRia.MSMQLogger:e" }, Drain(errors));
		}

		[Fact]
		public void LogAlertReachesTheAlertQueue()
		{
			string strQueue = NewQueue();
			Logger.SetConfig("<Logger><Sink Assembly='PeldeRia' Type='PeldeRia.Log.MSMQAlert'><Queue>" + strQueue +
				"</Queue></Sink><Sink Assembly='PeldeRia' Type='PeldeRia.Log.MSMQAlert'/></Logger>");
			Logger.LogAlert("App", "disk full", "C:");
			Logger.LogError("not an alert");
			// Exactly one message, labelled LogAlert and carrying the alert as AlertEntry XML; the
			// plain error never reaches this queue.
			Message msg = new MessageQueue(strQueue).Receive(TimeSpan.Zero);
			Assert.Equal("LogAlert", msg.Label);
			AlertEntry alert = AlertEntry.Parse((string)msg.Body);
			Assert.Equal("App", alert.AppName);
			Assert.Equal("disk full", alert.Message);
			Assert.Equal("C:", alert.AuxData);
			Assert.Empty(Drain(strQueue));
		}

		[Fact]
		public void MQMonitorRaisesEachMessageRead()
		{
			string strQueue = NewQueue();
			ArrayList bodies = ArrayList.Synchronized(new ArrayList());
			MQMonitor monitor = new MQMonitor();
			monitor.QueueName = strQueue;
			monitor.MQMessageEvent = (sender, msg) => bodies.Add(msg.Body);
			monitor.Start();
			monitor.ReadNext();
			MQHelper.SendNativeMessage(strQueue, "L", "one");
			Assert.True(TestUtil.WaitFor(() => bodies.Count == 1));
			MQHelper.SendNativeMessage(strQueue, "L", "two");
			// "two" is already waiting when ReadNext is called; each message needs its own
			// ReadNext.
			monitor.ReadNext();
			Assert.True(TestUtil.WaitFor(() => bodies.Count == 2));
			monitor.Stop();
			Assert.Equal(new[] { "one", "two" }, bodies.ToArray());
			Assert.Null(monitor.Queue);
		}

		[Fact]
		public void MQMonitor2ConnectsReadsReconnectsAndStops()
		{
			string strQueue = NewQueue();
			ArrayList events = ArrayList.Synchronized(new ArrayList());
			MQMonitor2 monitor = new MQMonitor2();
			monitor.MQConnectEvent = (sender, fConnected) => events.Add("connect:" + fConnected);
			monitor.MQMessageEvent = (sender, msg) => events.Add("message:" + msg.Body);
			monitor.MQExceptionEvent = (sender, ex) => events.Add("exception");
			monitor.Start(strQueue);
			Assert.True(TestUtil.WaitFor(() => events.Contains("connect:True")));
			Assert.True(monitor.Connected);
			MQHelper.SendNativeMessage(strQueue, "L", "hello");
			Assert.True(TestUtil.WaitFor(() => events.Contains("message:hello")));
			// a failed read makes it connect again
			monitor.Queue.Close();
			// Close changes the close count, so the pending receive ends with OperationCanceled,
			// giving exception and connect:False, and then the monitor connects again, for five
			// events.
			Assert.True(TestUtil.WaitFor(() => events.Count == 5));
			MQHelper.SendNativeMessage(strQueue, "L", "again");
			Assert.True(TestUtil.WaitFor(() => events.Contains("message:again")));
			monitor.Stop();
			Assert.Equal(new[] { "connect:True", "message:hello", "exception", "connect:False", "connect:True", "message:again",
				"exception", "connect:False" }, events.ToArray());
			// Stop clears QueueName and gives one more exception and connect:False; Start with an
			// empty name throws a plain Exception.
			Assert.Equal("", monitor.QueueName);
			Assert.Throws<Exception>(() => monitor.Start(""));
		}
	}
}
