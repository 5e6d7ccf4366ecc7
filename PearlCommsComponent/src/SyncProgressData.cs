namespace PearlCommsComponent
{
	/// <summary>
	/// Network sync state as PCLink.SyncProgress reads it from the panel.
	/// </summary>
	public class SyncProgressData
	{
		public bool in_progress;
		public int done;
		public int total;
		public string file_path;
	}
}
