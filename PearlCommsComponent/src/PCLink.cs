/*
 * Builds binary commands for a panel reached through a DataLink and interprets its replies,
 * covering files and folders, device info, network sync, the display and keys, the event log and
 * control events. Each command begins with a group byte and an operation byte. Transact sends a
 * command and waits for a reply, while Send does not read one. Both add a two-byte node prefix
 * when a node is selected or a broadcast is pending. Most exchanges end with Close.
 * Device-reported errors usually show a message box and set the DataLink abort flag while still
 * returning true, so callers must check Aborted() as well as the return value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace PearlCommsComponent
{
	/// <summary>
	/// Implements DataLinkClient so the DataLink it owns can call back into it, for example to pump
	/// UI events while waiting.
	/// </summary>
	public class PCLink : DataLinkClient
	{
		/// <summary>
		/// Created in both constructors and never replaced, so members dereference it without
		/// checks.
		/// </summary>
		private DataLink datalink=null;
		/// <summary>
		/// Stays 0.0 until GetInfo parses a version from the panel's info text.
		/// </summary>
		private double version=0.0;
		
		public DataLink DataLink
		{
			get { return datalink; }
		}
		
		public IPort Port
		{
			set { datalink.Port=value; }
			get { return datalink.Port; }
		}
		
		public double Version
		{
			get { return version; }
		}
		
		public int BlockSize
		{
			// Two bytes are reserved for the node prefix that Transact and Send add when
			// addressing another node or broadcasting. For example, a block of 512 with node 3
			// gives 510.
			get { return (node_id==0 || broadcast) ? datalink.BlockSize : datalink.BlockSize-2; }
		}
		
		public int FileReadMaxSize
		{
			// Leaves room for the 3 reply header bytes that FileRead strips. A 512 block sent
			// directly gives 509.
			get { return BlockSize-3; }
		}
		
		public int FileWriteMaxSize
		{
			// Leaves room for FileWrite's 4 header bytes: opcode, operation and a 16-bit length.
			get { return BlockSize-4; }
		}

		public bool KeepOpen
		{
			get { return keep_open; }
			// Close runs after the flag is stored. Setting false closes the link at once; setting
			// true makes that Close a no-op.
			set { keep_open=value; Close(); }
		}

		public int NodeID
		{
			get { return node_id; }
			// Remote nodes get the longer timeout, presumably because replies pass through the
			// local panel; node 0 uses 5000.
			set { node_id=value; datalink.TimeOut=(value==0) ? 5000 : 20000; }
		}

		/// <summary>
		/// Filled by GetDirEntry and GetFileStatus from a panel reply.
		/// </summary>
		public struct DirEntry
		{
			public string filename;
			public string attrib;
			public int size;
		}

		/// <summary>
		/// One-shot flag set by BroadcastNext and cleared by the next Transact or Send.
		/// </summary>
		private bool broadcast=false;
		private bool keep_open=false;
		private int node_id=0;

		public PCLink()
		{
			datalink=new DataLink(this);
		}

		public PCLink(StreamController Stream)
		{
			datalink=new DataLink(this);
			// Takes the port from the stream controller instead of leaving it for the caller to
			// set.
			Port=Stream.Port;
		}

		void DataLinkClient.DoEvents()
		{
			// Keeps the Windows Forms message loop running while DataLink blocks on the port.
			Application.DoEvents();
		}
		
		public bool FileOpen(
			string filepath,
			string mode
		)
		{
			// Any open file is closed first with its own exchange, which can itself set the abort
			// flag that is checked below.
			FileClose();
			// Code page 1252 is single-byte, so each char takes one byte. The size is 2 opcode
			// bytes plus each string and its zero terminator.
			byte[] cmd=new byte[2+filepath.Length+1+mode.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x00;
			int i=InsertString(cmd,2,filepath);
			i=InsertString(cmd,i,mode);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			// An abort here is reported as true. Callers tell it apart from success only by
			// calling Aborted().
			if (Aborted()) return true;

			// For the file group, a first reply byte of 0x01 means success and the second byte
			// carries the panel's error code.
			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to open file - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		public bool FileAttrib(string filepath,string mode)
		{
			// Same sequence as FileOpen, with operation 0x06 carrying a path and a mode string.
			FileClose();
			byte[] cmd=new byte[2+filepath.Length+1+mode.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x06;
			int i=InsertString(cmd,2,filepath);
			i=InsertString(cmd,i,mode);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to change file attributes - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		/// <summary>
		/// Writes the string at index followed by a zero byte and returns the next free index. For
		/// example, "ab" at index 2 fills 2 and 3, puts 0 at 4 and returns 5.
		/// </summary>
		private int InsertString(byte[] cmd,int index,string s)
		{
			byte[] copy=Encoding.GetEncoding(1252).GetBytes(s);
			copy.CopyTo(cmd,index);
			cmd[index+copy.Length]=0x00;
			return copy.Length+index+1;
		}

		public bool FileWrite(byte[] data,int len)
		{
			// data must hold at least len bytes. Callers should keep len within FileWriteMaxSize
			// so the frame fits one block.
			byte[] cmd=new byte[len+4];
			cmd[0]=0x01;
			cmd[1]=0x04;
			// Length is 16-bit big-endian, so only its low 16 bits are sent. 300 becomes 0x01
			// 0x2C.
			cmd[2]=(byte)(len>>8);
			cmd[3]=(byte)(len&0xFF);
			Array.Copy(data,0,cmd,4,len);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to write data - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		public bool FileRead(ref byte[] data,int len)
		{
			byte[] cmd=new byte[4];
			cmd[0]=0x01;
			cmd[1]=0x03;
			// Requests len bytes at the current file position. The length is encoded as in
			// FileWrite.
			cmd[2]=(byte)(len>>8);
			cmd[3]=(byte)(len&0xFF);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to read data - error code "+resp[1]);
				Abort();
				return true;
			}

			// A reply of exactly 3 bytes yields an empty array. Anything shorter returns false
			// with data untouched.
			if (resp.Length<3) return false;

			data=new byte[resp.Length-3];
			Array.Copy(resp,3,data,0,data.Length);
			return true;
		}
		
		public bool FileClose()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x01;
			cmd[1]=0x01;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to close file - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		public void Abort()
		{
			datalink.Abort();
		}
		
		public bool Aborted()
		{
			// When the flag is set, the link is closed before the flag is reported.
			if (datalink.Aborted()) Close();
			return datalink.Aborted();
		}

		public void ClearAbort()
		{
			datalink.ClearAbort();
		}

		public void Close()
		{
			// With KeepOpen set, the link stays open across exchanges until KeepOpen is cleared.
			if (!keep_open)
			{
				datalink.Close();
			}
		}

		public bool GetInfo(ref string value)
		{
			// The block size is reset to 256 before asking, so the query works whatever the
			// panel's firmware supports.
			datalink.BlockSize=256;
			value=string.Empty;

			byte[] cmd=new byte[2];
			cmd[0]=0x00;
			cmd[1]=0x00;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			// Group 0 replies signal success with 0x00 in the first byte, unlike the 0x01 used by
			// the file group.
			if (resp[0]!=0x00)
			{
				MessageBox.Show("Failed to read info - error code "+resp[1]);
				Abort();
				return true;
			}
			Encoding encoder=Encoding.ASCII;
			// Text starts at offset 3 and the final reply byte is dropped. Byte 2 is read
			// separately as a panel number.
			value=encoder.GetString(resp,3,resp.Length-4);
			char draft=' ';
			if (ParseVersion(value,ref version,ref draft))
			{
				// Only a parsable version of 1.07 or later raises the block size to 512. Otherwise
				// it stays 256, which GetDetailedVersionInfo relies on.
				if (version>=1.07)
				{
					datalink.BlockSize=512;
				}
			}
			// A nonzero byte 2 is appended to the text, for example " (Panel 2)".
			if (resp[2]!=0)
				value+=" (Panel "+resp[2]+")";
			return true;
		}

		/// <summary>
		/// Unlike GetInfo, an abort yields false here. The out values are only written when the
		/// text parses.
		/// </summary>
		public bool GetVersion(ref double version,ref char draft)
		{
			string value="";
			if (GetInfo(ref value))
			{
				if (Aborted())
				{
					return false;
				}

				return ParseVersion(value,ref version,ref draft);
			}

			return false;
		}

		/// <summary>
		/// Takes the first lowercase "v" and the first ")" after it. The character just before ")"
		/// is the draft letter and the text between is the number. For example, "X v1.07a)" gives
		/// n=2, m=8, Substring(3,4)="1.07" and draft 'a'.
		/// </summary>
		private bool ParseVersion(string value,ref double version,ref char draft)
		{
			int n=value.IndexOf("v");
			if (n!=-1)
			{
				int m=value.IndexOf(")",n);
				if (m!=-1)
				{
					string ver_string=value.Substring(n+1,m-n-2);
					// Invariant culture with only a decimal point allowed, so signs, exponents and
					// group separators fail the parse.
					if (double.TryParse(ver_string,
						System.Globalization.NumberStyles.AllowDecimalPoint,
						System.Globalization.NumberFormatInfo.InvariantInfo,
						out version))
					{
						draft=value[m-1];
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Group 2, operation 9 with flag 1. Unlike most senders, it does not call Close
		/// afterwards.
		/// </summary>
		public bool SuspendLoopPolling()
		{
			byte[] cmd=new byte[3];
			cmd[0]=0x02;
			cmd[1]=0x09;
			cmd[2]=1;

			return Send(cmd);
		}

		public bool ResumeLoopPolling()
		{
			byte[] cmd=new byte[3];
			cmd[0]=0x02;
			cmd[1]=0x09;
			// Flag 0 resumes polling. It uses the same command as SuspendLoopPolling and likewise
			// skips Close.
			cmd[2]=0;

			return Send(cmd);
		}

		public bool HardReset()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x02;
			cmd[1]=0x02;

			// Sent without waiting for a reply.
			bool result=Send(cmd);
			Close();
			return result;
		}
		
		public bool NetworkHardReset()
		{
			// The value is sent as 32-bit big-endian: 4000 becomes 00 00 0F A0.
			int time=4000;
			byte[] cmd=new byte[6];
			cmd[0]=0x04;
			cmd[1]=0x07;
			cmd[2]=(byte)((time>>24)&0xFF);
			cmd[3]=(byte)((time>>16)&0xFF);
			cmd[4]=(byte)((time>>8)&0xFF);
			cmd[5]=(byte)((time>>0)&0xFF);

			bool result=Send(cmd);
			Close();
			return result;
		}

		public bool ApplyConfigChanges()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x02;
			cmd[1]=0x00;

			// Calls DataLink directly, so no node prefix is added and a pending broadcast flag
			// stays set for the next command.
			bool result=datalink.Send(cmd);
			Close();
			return result;
		}

		public bool FilePos(int value)
		{
			// Clears any earlier abort so an old failure does not make this call look aborted.
			ClearAbort();

			byte[] cmd=new byte[6];
			cmd[0]=0x01;
			cmd[1]=0x02;
			// The position is 32-bit big-endian. For example, 70000 (0x11170) is sent as 00 01 11
			// 70.
			cmd[2]=(byte)(value>>24);
			cmd[3]=(byte)(value>>16);
			cmd[4]=(byte)(value>>8);
			cmd[5]=(byte)(value);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to move file position - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		/// <summary>
		/// first=1 restarts the listing of pathname and 0 asks for the next entry.
		/// </summary>
		public bool GetDirEntry(string pathname,ref DirEntry entry,bool first)
		{
			ClearAbort();

			byte[] cmd=new byte[3+pathname.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x07;
			cmd[2]=(byte)(first ? 1 : 0);
			InsertString(cmd,3,pathname);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to read folder - error code "+resp[1]);
				Abort();
				return true;
			}

			// Replies under 14 bytes return false with entry unchanged.
			if (resp.Length<14) return false;

			// Bytes 1 to 4 hold the size big-endian, bytes 14 to 19 hold six attribute characters,
			// and the name runs from offset 21 to the byte before last.
			entry.size=(resp[1]<<24)+(resp[2]<<16)+(resp[3]<<8)+(resp[4]);

			Encoding encoder=Encoding.ASCII;
			entry.filename=encoder.GetString(resp,21,resp.Length-22);
			entry.attrib=encoder.GetString(resp,14,6);
			return true;
		}
		
		/// <summary>
		///	Retrieves a directory entry containing a file's size and attributes.
		/// </summary>
		public bool GetFileStatus(
			string filepath,	//full file path
			ref DirEntry entry
		)
		{
			// Uses the same status query (operation 0x05) as FileExists. The filename is the
			// requested path, not taken from the reply.
			ClearAbort();

			byte[] cmd=new byte[2+filepath.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x05;
			InsertString(cmd,2,filepath);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to read folder - error code "+resp[1]);
				Abort();
				return true;
			}

			if (resp.Length<14) return false;

			entry.size=(resp[1]<<24)+(resp[2]<<16)+(resp[3]<<8)+(resp[4]);

			Encoding encoder=Encoding.ASCII;
			entry.attrib=encoder.GetString(resp,14,6);
			entry.filename=filepath;
			return true;
		}

		/// <summary>
		/// Same command as SyncRefreshNodes.
		/// </summary>
		public bool RefreshNodeList()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x00;

			bool result=Send(cmd);
			Close();
			return result;
		}

		/// <summary>
		/// The reply must be exactly 18 bytes: status, node count and a 16-byte map. Unlike most
		/// methods, an abort or bad reply returns false.
		/// </summary>
		public bool FetchNodeList(ref int nodes,ref byte[] data)
		{
			ClearAbort();

			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x01;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();

			if (Aborted())
			{
				return false;
			}

			if ((resp[0]!=1) || (resp.Length!=18))
			{
				MessageBox.Show("Failed to read node list map");
				Abort();
				return false;
			}

			nodes=resp[1];
			data=new byte[16];
			Array.Copy(resp,2,data,0,data.Length);
			return true;
		}

		public bool GetSyncProgress(ref string filename,ref int status,ref int done,ref int total)
		{
			// The reply holds a status byte, then done and total as 32-bit big-endian at offsets 2
			// and 6. The name runs from offset 10 to the byte before last.
			ClearAbort();

			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x04;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();

			if (Aborted())
			{
				return false;
			}

			if (resp[0]!=1)
			{
				MessageBox.Show("Failed to read sync progress");
				Abort();
				return false;
			}

			status=resp[1];
			done=(resp[2]<<24)+(resp[3]<<16)+(resp[4]<<8)+(resp[5]);
			total=(resp[6]<<24)+(resp[7]<<16)+(resp[8]<<8)+(resp[9]);

			Encoding encoder=Encoding.ASCII;
			filename=encoder.GetString(resp,10,resp.Length-11);
			return true;
		}

		public bool NetSyncStop()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x05;

			bool result=Send(cmd);
			Close();
			return result;
		}

		/// <summary>
		/// Operation 0x09 is also used by FileRename. This version closes any open file first.
		/// </summary>
		public bool Move(string src_filepath,string dst_filepath)
		{
			FileClose();
			byte[] cmd=new byte[2+src_filepath.Length+1+dst_filepath.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x09;
			int i=InsertString(cmd,2,src_filepath);
			i=InsertString(cmd,i,dst_filepath);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to move file - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		/// <summary>
		/// Operation 0x0A takes the source and destination as consecutive zero-terminated strings.
		/// </summary>
		public bool Copy(string src_filepath,string dst_filepath)
		{
			FileClose();
			byte[] cmd=new byte[2+src_filepath.Length+1+dst_filepath.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x0A;
			int i=InsertString(cmd,2,src_filepath);
			i=InsertString(cmd,i,dst_filepath);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to copy file - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		/// <summary>
		/// A device error returns false here, but an abort still returns true.
		/// </summary>
		public bool NetSyncAdd(string filepath)
		{
			ClearAbort();

			byte[] cmd=new byte[2+filepath.Length+1];
			cmd[0]=0x04;
			cmd[1]=0x03;
			InsertString(cmd,2,filepath);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to add file to net sync "+filepath);
				Abort();
				return false;
			}

			return true;
		}

		public bool ClearNetSyncStats()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x02;

			bool result=Send(cmd);
			Close();
			return result;
		}

		public void SendConsole(string data)
		{
			// Passes raw text to DataLink. No command bytes or node prefix are added by this
			// method.
			datalink.Write(data);
			Close();
		}

		/// <summary>
		/// Same operation 0x0C as RemoveFolder.
		/// </summary>
		public bool RemoveBranch(string pathname)
		{
			FileClose();
			byte[] cmd=new byte[2+pathname.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x0c;
			InsertString(cmd,2,pathname);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to remove branch - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		public bool FileExists(string filepath,ref bool exists)
		{
			FileClose();

			// Cleared first so every early return, including aborts and transport failures,
			// reports false.
			exists=false;
			byte[] cmd=new byte[2+filepath.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x05;
			InsertString(cmd,2,filepath);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				// Error codes 4 and 5 count as a plain "not there" answer: exists stays false and
				// no abort is raised. Other codes abort.
				if ((resp[1]!=0x04) && (resp[1]!=0x05))
				{
					MessageBox.Show("Failed to check file - error code "+resp[1]);
					Abort();
					return true;
				}
			}
			else
			{
				exists=true;
			}
			return true;
		}

		/// <summary>
		/// Operation 0x08 with one zero-terminated path.
		/// </summary>
		public bool DeleteFile(string filepath)
		{
			FileClose();
			byte[] cmd=new byte[2+filepath.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x08;
			InsertString(cmd,2,filepath);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to check file - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		public bool FileRename(string old_pathname,string new_pathname)
		{
			// The buffer holds both strings and their two terminators. The second string starts
			// just past the first string's terminator.
			byte[] cmd=new byte[2+old_pathname.Length+new_pathname.Length+2];
			cmd[0]=0x01;
			cmd[1]=0x09;
			InsertString(cmd,2,old_pathname);
			InsertString(cmd,2+old_pathname.Length+1,new_pathname);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to check file - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		/// <summary>
		/// Operation 0x0B with one zero-terminated path.
		/// </summary>
		public bool CreateFolder(string pathname)
		{
			FileClose();
			byte[] cmd=new byte[2+pathname.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x0B;
			InsertString(cmd,2,pathname);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to check file - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		public bool RemoveFolder(string pathname)
		{
			FileClose();
			byte[] cmd=new byte[2+pathname.Length+1];
			cmd[0]=0x01;
			cmd[1]=0x0C;
			InsertString(cmd,2,pathname);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to check file - error code "+resp[1]);
				Abort();
				return true;
			}
			return true;
		}

		/// <summary>
		/// The row number is 16-bit big-endian, so row 300 is sent as 01 2C.
		/// </summary>
		public bool ReadBitmapRow(ref byte[] row_data,ref int disp_height,int row_no)
		{
			byte[] cmd=new byte[4];
			cmd[0]=0x03;
			cmd[1]=0x01;
			cmd[2]=(byte)(row_no/256);
			cmd[3]=(byte)(row_no%256);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			// The reply must echo the command bytes and the requested row number. A mismatch
			// returns false quietly, without a message or abort.
			if (resp[0]!=0x03 || resp[1]!=0x01)
			{
				return false;
			}

			if (row_no!=resp[2]*256+resp[3])
			{
				return false;
			}

			// Bytes 4 and 5 give the display height. Everything after offset 6 is the row's pixel
			// data.
			disp_height=resp[4]*256+resp[5];

			row_data=new byte[resp.Length-6];
			Array.Copy(resp,6,row_data,0,row_data.Length);
			return true;
		}

		public bool RefreshLicenceInfo()
		{
			// An already aborted link skips the send and reports true.
			if (Aborted()) return true;
			byte[] cmd=new byte[2];
			cmd[0]=0x02;
			cmd[1]=0x03;

			bool result=Send(cmd);
			Close();
			return result;
		}

		public bool PanelSerialNumber(ref byte[] serial_no)
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x00;
			cmd[1]=0x01;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			// Success is judged on the second reply byte. Four serial bytes follow at offset 2.
			if (resp[1]!=0x01)
			{
				MessageBox.Show("Failed to get serial number - error code "+resp[1]);
				Abort();
				return true;
			}

			serial_no=new byte[4];
			Array.Copy(resp,2,serial_no,0,serial_no.Length);
			return true;
		}

		public bool SendKey(byte key_code)
		{
			byte[] cmd=new byte[3];
			cmd[0]=0x03;
			cmd[1]=0x02;
			cmd[2]=key_code;

			// Sends one key code without waiting for a reply.
			bool result=Send(cmd);
			Close();
			return result;
		}

		public bool ReadLEDs(ref byte[] led_status)
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x03;
			cmd[1]=0x03;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			// Success here is the group byte 0x03 echoed back. LED bytes start at offset 2 and run
			// to the end of the reply.
			if (resp[0]!=0x03)
			{
				MessageBox.Show("Failed to get LED status - error code "+resp[1]);
				Abort();
				return true;
			}

			led_status=new byte[resp.Length-2];
			Array.Copy(resp,2,led_status,0,led_status.Length);
			return true;
		}

		public bool SyncRefreshNodes()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x00;

			bool result=Send(cmd);
			Close();
			return result;
		}

		public bool SyncNodeList(ref byte[] node_list)
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x01;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to get Node List - error code "+resp[1]);
				Abort();
				return true;
			}

			// Unlike FetchNodeList, the length is not checked, so all bytes after offset 2 are
			// returned.
			node_list=new byte[resp.Length-2];
			Array.Copy(resp,2,node_list,0,node_list.Length);
			return true;
		}

		public bool SyncClearCounters()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x02;

			bool result=Send(cmd);
			Close();
			return result;
		}

		public bool SyncAddFilePath(string filepath)
		{
			// Same command as NetSyncAdd, but it does not clear an earlier abort first.
			byte[] cmd=new byte[2+filepath.Length+1];
			cmd[0]=0x04;
			cmd[1]=0x03;
			InsertString(cmd,2,filepath);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to add file/path");
				Abort();
				return false;
			}

			return true;
		}

		public bool SyncProgress(ref SyncProgressData data)
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x04;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to add file/path");
				Abort();
				return false;
			}

			// A null argument is replaced, so callers may pass null and receive a filled object.
			if (data==null) data=new SyncProgressData();

			data.in_progress=(resp[1]==0x00) ? false : true;
			data.done=(resp[2]<<24)+(resp[3]<<16)+(resp[4]<<8)+resp[5];
			data.total=(resp[6]<<24)+(resp[7]<<16)+(resp[8]<<8)+resp[9];

			int index=10;
			data.file_path="";
			// Reads one byte per char from offset 10 up to the first zero byte, so the reply must
			// contain that terminator.
			while (resp[index]!=0x00)
			{
				data.file_path+=((char)resp[index]).ToString();
				index++;
			}
			return true;
		}

		public bool SyncStop()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x04;
			cmd[1]=0x05;

			bool result=Send(cmd);
			Close();
			return result;
		}

		public bool RefreshLogo()
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x02;
			cmd[1]=0x04;

			bool result=Send(cmd);
			Close();
			return result;
		}

		public bool GetDetailedVersionInfo(ref string data)
		{
			// At 256 the block size suggests GetInfo has not raised it. GetInfo runs once, and if
			// the size is still 256 the request is refused with false.
			if (datalink.BlockSize==256)
			{
				//Retrieve version information first to resize blocksize
				string ver_info="";
				GetInfo(ref ver_info);
				if (datalink.BlockSize==256)
				{
					return false;
				}
			}

			byte[] cmd=new byte[2];
			cmd[0]=0x00;
			cmd[1]=0x02;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x00)
			{
				MessageBox.Show("Failed to get Info - error code "+resp[1]);
				Abort();
				return true;
			}

			// Decoded as UTF-8, unlike the ASCII used elsewhere. Text starts at offset 3 and the
			// final byte is dropped.
			data=Encoding.UTF8.GetString(resp,3,resp.Length-4);
			return true;
		}

		public bool GetLogInfo(ref LogInfo info)
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x05;
			cmd[1]=0x00;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			// In the log group, aborts and device errors return false. A device error shows a
			// message but does not set the abort flag.
			if (Aborted()) return false;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to get Log Info");
				return false;
			}

			// Record size is 16-bit at offsets 1 and 2. Total, old and deleted counts are 32-bit
			// big-endian at offsets 3, 7 and 11.
			info.RecordSize=(resp[1]<<8)+resp[2];
			info.TotalRecords=(resp[3]<<24)+(resp[4]<<16)+(resp[5]<<8)+resp[6];
			info.OldRecords=(resp[7]<<24)+(resp[8]<<16)+(resp[9]<<8)+resp[10];
			info.DeletedRecords=(resp[11]<<24)+(resp[12]<<16)+(resp[13]<<8)+resp[14];

			return true;
		}

		/// <summary>
		/// Reads the record at index, encoded as 32-bit big-endian. The record payload starts at
		/// reply offset 5.
		/// </summary>
		public bool GetLogEntry(int index,ref byte[] data)
		{
			byte[] cmd=new byte[6];
			cmd[0]=0x05;
			cmd[1]=0x01;
			cmd[2]=(byte)(index>>24);
			cmd[3]=(byte)(index>>16);
			cmd[4]=(byte)(index>>8);
			cmd[5]=(byte)(index>>0);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return false;

			if (resp[0]!=0x01)
			{
				return false;
			}

			data=new byte[resp.Length-5];
			Array.Copy(resp,5,data,0,data.Length);
			return true;
		}

		/// <summary>
		/// Reads the next record from the panel's current log position, which SetLogEntryIndex can
		/// set.
		/// </summary>
		public bool GetNextLogEntry(ref byte[] data)
		{
			byte[] cmd=new byte[2];
			cmd[0]=0x05;
			cmd[1]=0x02;

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return false;

			if (resp[0]!=0x01)
			{
				return false;
			}

			data=new byte[resp.Length-5];
			Array.Copy(resp,5,data,0,data.Length);
			return true;
		}

		public bool SetLogEntryIndex(int index)
		{
			byte[] cmd=new byte[6];
			cmd[0]=0x05;
			cmd[1]=0x03;
			cmd[2]=(byte)(index>>24);
			cmd[3]=(byte)(index>>16);
			cmd[4]=(byte)(index>>8);
			cmd[5]=(byte)(index>>0);

			// Sent without reading a reply.
			bool result=Send(cmd);
			Close();
			return result;
		}

		public bool SendControlEvent(int event_id,byte[] data)
		{
			// Frame is 05 04, a 16-bit big-endian event id, then data appended unchanged. This is
			// the same frame SendCommand builds.
			byte[] cmd=new byte[4+data.Length];
			cmd[0]=0x05;
			cmd[1]=0x04;
			cmd[2]=(byte)(event_id>>8);
			cmd[3]=(byte)(event_id>>0);
			Array.Copy(data,0,cmd,4,data.Length);

			bool result=Send(cmd);
			Close();
			return result;
		}

		public bool SendZoneEvent(int event_id,int panel_id,int zone_id)
		{
			// Panel and zone are each 16-bit big-endian.
			byte[] data=new byte[4];
			data[0]=(byte)(panel_id>>8);
			data[1]=(byte)(panel_id>>0);
			data[2]=(byte)(zone_id>>8);
			data[3]=(byte)(zone_id>>0);
			return SendControlEvent(event_id,data);
		}

		public bool SendZoneEvent(int event_id,int panel_id,int zone_id,int value)
		{
			// Adds a 16-bit big-endian value after the panel and zone.
			byte[] data=new byte[6];
			data[0]=(byte)(panel_id>>8);
			data[1]=(byte)(panel_id>>0);
			data[2]=(byte)(zone_id>>8);
			data[3]=(byte)(zone_id>>0);
			data[4]=(byte)(value>>8);
			data[5]=(byte)(value>>0);
			return SendControlEvent(event_id,data);
		}

		public bool SendDeviceEvent(int event_id,int panel_id,int loop_id,int device_id,int sub_address)
		{
			// Panel is 16-bit, loop is 1 byte, device is 16-bit and sub-address is 1 byte, giving
			// 6 bytes. This matches the five-argument SendCommand layout.
			byte[] data=new byte[6];
			data[0]=(byte)(panel_id>>8);
			data[1]=(byte)(panel_id>>0);
			data[2]=(byte)loop_id;
			data[3]=(byte)(device_id>>8);
			data[4]=(byte)(device_id>>0);
			data[5]=(byte)sub_address;
			return SendControlEvent(event_id,data);
		}

		private bool Transact(byte[] data,ref byte[] resp)
		{
			if (node_id!=0 || broadcast)
			{
				// Cleared before sending, so a broadcast covers exactly one command even if the
				// exchange fails.
				broadcast=false;
				// Adds 0x06 and the node byte in front. For example, FileClose for node 3 becomes
				// 06 03 01 01, and a broadcast at node 0 sends 06 00 followed by the command.
				byte[] cmd=new byte[data.Length+2];
				Array.Copy(data,0,cmd,2,data.Length);
				cmd[0]=0x06;
				cmd[1]=(byte)node_id;
				return datalink.Transact(cmd,ref resp);
			}
			return datalink.Transact(data,ref resp);
		}

		private bool Send(byte[] cmd)
		{
			// Same prefixing rule as Transact, for commands that expect no reply.
			if (node_id!=0 || broadcast)
			{
				broadcast=false;
				byte[] new_cmd=new byte[cmd.Length+2];
				Array.Copy(cmd,0,new_cmd,2,cmd.Length);
				new_cmd[0]=0x06;
				new_cmd[1]=(byte)node_id;
				return datalink.Send(new_cmd);
			}
			return datalink.Send(cmd);
		}

		public void BroadcastNext()
		{
			// Makes the next Transact or Send use the prefixed form even when NodeID is 0.
			broadcast=true;
		}

		public bool NetSyncDelete(string filepath)
		{
			// Clears an earlier abort, then sends 04 06 with one zero-terminated path.
			ClearAbort();

			byte[] cmd=new byte[2+filepath.Length+1];
			cmd[0]=0x04;
			cmd[1]=0x06;
			InsertString(cmd,2,filepath);

			byte[] resp=null;
			if (!Transact(cmd,ref resp))
			{
				Close();
				return false;
			}
			Close();
			if (Aborted()) return true;

			if (resp[0]!=0x01)
			{
				MessageBox.Show("Failed to net sync delete file/dir "+filepath);
				Abort();
				return false;
			}

			return true;
		}

		public bool StartLIBUpgrade(string filepath)
		{
			// Group 2, operation 5 with a zero-terminated path. It is sent without waiting for a
			// reply or closing the link.
			byte[] cmd=new byte[2+filepath.Length+1];
			cmd[0]=0x02;
			cmd[1]=0x05;
			InsertString(cmd,2,filepath);

			return Send(cmd);
		}

		public bool SendCommand(int event_code)
		{
			// Same frame as SendControlEvent with no data. Unlike that method, it does not call
			// Close.
			byte[] cmd=new byte[4];
			cmd[0]=0x05;
			cmd[1]=0x04;
			cmd[2]=(byte)((event_code>>8)&0xFF);
			cmd[3]=(byte)((event_code>>0)&0xFF);
			return Send(cmd);
		}

		public bool SendCommand(int event_code,int panel,int loop,int address,int sub_address)
		{
			// Layout matches SendDeviceEvent: panel 16-bit, loop 1 byte, address 16-bit and
			// sub-address 1 byte.
			byte[] cmd=new byte[10];
			cmd[0]=0x05;
			cmd[1]=0x04;
			cmd[2]=(byte)((event_code>>8)&0xFF);
			cmd[3]=(byte)((event_code>>0)&0xFF);
			cmd[4]=(byte)((panel>>8)&0xFF);
			cmd[5]=(byte)((panel>>0)&0xFF);
			cmd[6]=(byte)loop;
			cmd[7]=(byte)((address>>8)&0xFF);
			cmd[8]=(byte)((address>>0)&0xFF);
			cmd[9]=(byte)sub_address;
			return Send(cmd);
		}

		public bool SendCommand(int event_code,int panel,int zone)
		{
			// Layout matches the four-argument SendZoneEvent, with panel and zone each 16-bit
			// big-endian.
			byte[] cmd=new byte[8];
			cmd[0]=0x05;
			cmd[1]=0x04;
			cmd[2]=(byte)((event_code>>8)&0xFF);
			cmd[3]=(byte)((event_code>>0)&0xFF);
			cmd[4]=(byte)((panel>>8)&0xFF);
			cmd[5]=(byte)((panel>>0)&0xFF);
			cmd[6]=(byte)((zone>>8)&0xFF);
			cmd[7]=(byte)((zone>>0)&0xFF);
			return Send(cmd);
		}
	}
}
