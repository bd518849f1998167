/*
 * Collects recipients and attachment paths in two lists, then Send copies them into unmanaged
 * arrays laid out as Simple MAPI structures, calls MAPISendMail with the compose dialog, and frees
 * those arrays in a finally block whether or not the call succeeds. Send does not clear the lists,
 * so a second Send marshals the same recipients and files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Win32Mapi
{
	/// <summary>
	/// Sends mail through the system mail client with Win32 Simple MAPI (MAPISendMail in
	/// MAPI32.DLL). Where there is no MAPI32.DLL, Send throws.
	/// </summary>
	public class Mapi
	{
		/// <summary>
		/// Recipient classes of Simple MAPI: primary recipient and copy recipient.
		/// </summary>
		const int MAPI_TO = 1;
		const int MAPI_CC = 2;
		/// <summary>
		/// Send flags: MAPI_LOGON_UI lets MAPI prompt for a logon, and MAPI_DIALOG shows the
		/// message to the user before it goes.
		/// </summary>
		const int MAPI_LOGON_UI = 0x1;
		const int MAPI_DIALOG = 0x8;

		List<MapiRecipDesc> recipients = new List<MapiRecipDesc>();
		List<MailAttach> attachments = new List<MailAttach>();

		/// <summary>
		/// Adds a recipient, as a copy when cc is true
		/// </summary>
		public void AddRecip(string name, string address, bool cc)
		{
			// The SMTP: prefix gives MAPI the address type along with the address.
			recipients.Add(new MapiRecipDesc { recipClass = cc ? MAPI_CC : MAPI_TO, name = name, address = "SMTP:" + address });
		}

		/// <summary>
		/// Attaches a file; an empty path attaches nothing
		/// </summary>
		public void Attach(string path)
		{
			if (!string.IsNullOrEmpty(path))
				attachments.Add(new MailAttach { position = -1, path = path, name = Path.GetFileName(path) });
		}

		/// <summary>
		/// Opens the message in the mail client for the user to send; throws when MAPI fails
		/// </summary>
		public void Send(string subject, string body)
		{
			// Created before the try so the finally can read the array pointers; they stay
			// IntPtr.Zero until ToArray fills them, so Free does nothing for an array not yet
			// allocated.
			MapiMessage message = new MapiMessage { subject = subject, noteText = body };
			try
			{
				message.recips = ToArray(recipients, out message.recipCount);
				List<MapiFileDesc> files = attachments.ConvertAll(a => new MapiFileDesc { position = a.position, path = a.path, name = a.name });
				message.files = ToArray(files, out message.fileCount);

				// A zero session and window handle mean no existing session and no parent window;
				// any nonzero return is a MAPI error code.
				int error = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
				if (error != 0)
					throw new InvalidOperationException("MAPISendMail failed with error " + error);
			}
			finally
			{
				Free<MapiRecipDesc>(message.recips, message.recipCount);
				Free<MapiFileDesc>(message.files, message.fileCount);
			}
		}

		/// <summary>
		/// Lays the items out back to back in one HGlobal block, so element i starts at array + i *
		/// size; an empty list gives IntPtr.Zero and count 0.
		/// </summary>
		static IntPtr ToArray<T>(List<T> items, out int count)
		{
			count = items.Count;
			if (count == 0)
				return IntPtr.Zero;

			int size = Marshal.SizeOf(typeof(T));
			IntPtr array = Marshal.AllocHGlobal(size * count);
			for (int i = 0; i < count; i++)
				Marshal.StructureToPtr(items[i], array + i * size, false);
			return array;
		}

		/// <summary>
		/// DestroyStructure releases the strings marshaled into each element before the block
		/// itself is freed.
		/// </summary>
		static void Free<T>(IntPtr array, int count)
		{
			if (array == IntPtr.Zero)
				return;

			int size = Marshal.SizeOf(typeof(T));
			for (int i = 0; i < count; i++)
				Marshal.DestroyStructure(array + i * size, typeof(T));
			Marshal.FreeHGlobal(array);
		}

		[DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
		static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

		/// <summary>
		/// Field order must match the native structure, since the fields are marshaled
		/// sequentially.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		class MapiMessage
		{
			public int reserved;
			public string subject;
			public string noteText;
			public string messageType;
			public string dateReceived;
			public string conversationID;
			public int flags;
			public IntPtr originator;
			public int recipCount;
			public IntPtr recips;
			public int fileCount;
			public IntPtr files;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		class MapiRecipDesc
		{
			public int reserved;
			public int recipClass;
			public string name;
			public string address;
			public int eIDSize;
			public IntPtr entryID;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		class MapiFileDesc
		{
			public int reserved;
			public int flags;
			public int position;
			public string path;
			public string name;
			public IntPtr type;
		}
	}
}
