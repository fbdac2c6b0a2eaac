using System;
using System.Collections.Generic;
using System.Windows.Forms;
using log4net;
using Zaldenor.Common.SubspaceClient;

namespace SelsaNix.SubspaceClient {
	/// <summary>
	/// Emitted when request for saving file is received and the push scenario is active
	/// </summary>
	public delegate void RequestForFileSaveLocationHandler(GenericFileMessageReceiver sender, FileEventType type, string groupID, int count);

	/// <summary>
	/// Emitted when a file is excluded in the selection list
	/// </summary>
	public delegate void FileExcludeHandler(string file, bool remove);

	public delegate void FileExportStarted(FileEventType type, string text);

	/// <summary>
	/// Emitted when a file is received and the pull scenario is active
	/// </summary>
	public delegate void SubspaceFileReceivedHandler(object sender, SubspaceFile file);

	// MEMBER DELEGATES
	public delegate void SubspaceMessageEventHandler (SubspaceManager manager, SubspaceEventParameters e);

	public enum Commands {
		Version, Print, Export
	};

	public enum FileEventType {
		Default,				// Print only defaults
		ChoosePrinter,			// Opens printer selection dialog
		RegularExport,			// No print
		Group					// We're getting a group of files here!
	};

	public enum KeyType {
		GUEST, CLIENT
	};


	public class SubspaceEventParameters
	{
		private Dictionary<string, string> json;
		public Dictionary<string, string> Json
		{
			get { return json; }
			set { json = value; }
		}

		public SubspaceEventParameters(Dictionary<string, string> json)
		{
			this.json = json;
		}

	}
}
