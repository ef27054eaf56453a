namespace PeldeRia.Utility
{
	/// <summary>
	/// Interface of IFileWatcherNotify
	/// </summary>
	public interface IFileWatcherNotify
	{
		/// <summary>
		/// Called when the watched file changes; strFileName is the file to reload.
		/// </summary>
		void OnChange(object objSender, string strFileName);
	}
}
