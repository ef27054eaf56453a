namespace PeldeRia.Log
{
	/// <summary>
	/// Interface of ILogAlert
	/// 报警接口
	/// </summary>
	public interface ILogAlert
	{
		/// <summary>
		/// 报警消息输出
		/// </summary>
		/// <param name="alert">报警消息</param>
		void LogAlert(AlertEntry alert);
	}
}
