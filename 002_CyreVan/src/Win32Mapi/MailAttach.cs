/*
 * Mutable data holder for one mail attachment: position, file path and name.
 */
using System;

namespace Win32Mapi
{
	public class MailAttach
	{
		public int position;
		public String path;
		public String name;
	}
}
