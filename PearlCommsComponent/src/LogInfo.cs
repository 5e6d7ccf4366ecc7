namespace PearlCommsComponent
{
	/// <summary>
	/// Event log counters as PCLink.GetLogInfo reads them from the panel.
	/// </summary>
	public struct LogInfo
	{
		public int RecordSize;
		public int TotalRecords;
		public int OldRecords;
		public int DeletedRecords;
	}
}
