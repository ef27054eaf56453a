namespace PeldeRia.Log
{
	using System.Collections.Specialized;

	/// <summary>
	/// Interface of ILogSink
	/// 日志输出
	/// </summary>
	public interface ILogSink
	{
		/// <summary>
		/// Called for each entry with the sink's own settings.
		/// </summary>
		void Report(LogEntry entry, NameValueCollection setting);
	}

	/// <summary>
	/// Interface of ILogSink2
	/// 初始化和结束
	/// </summary>
	public interface ILogSink2
	{
		/// <summary>
		/// Optional lifecycle for a sink: Init before reporting starts, Fini at shutdown.
		/// </summary>
		void Init(NameValueCollection setting);
		void Fini();
	}
}
