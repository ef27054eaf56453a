namespace PeldeRia.MSMQ
{
	using System;
	using System.Messaging;

	/// <summary>
	/// Delegate of MQConnectEventHandler
	/// MQ连接事件
	/// </summary>
	public delegate void MQConnectEventHandler(object objSender, bool Connected);

	/// <summary>
	/// Delegate of MQExceptionEventHandler
	/// MQ异常事件
	/// </summary>
	public delegate void MQExceptionEventHandler(object objSender, Exception ex);

	/// <summary>
	/// Delegate of MQMessageEventHandler
	/// MQ消息事件
	/// </summary>
	public delegate void MQMessageEventHandler(object objSender, Message msg);
}
