/*
 * Wraps file reading and writing, file dialogs, copying and deletion for the rest of the program,
 * each as a single static call. Write and Read trace the path and turn exceptions into a return
 * value instead of throwing.
 */
#region Using Directives

using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

#endregion

namespace Melsalio
{
	public static class Filer
	{
		public static bool Write (string path, string text)
		{
			Trace.WriteLine("Filer.Write "+path);
			// CreateText creates the file or truncates an existing one, and any failure answers
			// false.
			try { using (StreamWriter w = File.CreateText(path)) w.Write(text); return true; }
			catch (Exception e) { Trace.WriteLine(e.StackTrace); return false; }
		}

		public static string Read (string path)
		{
			Trace.WriteLine("Filer.Read "+path);
			// A missing file reads as "", while a failed read answers null, so callers can tell
			// the two apart.
			if (!File.Exists(path)) return "";
			try { return File.ReadAllText(path); }
			catch (Exception e) { Trace.WriteLine(e.StackTrace); return null; }
		}

		public static string Select (string type)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			// Only "image" sets a filter, and any other type lists all files.
			if (type.Equals("image")) dialog.Filter = "Image Files|*.jpg;*.png;*.gif";
			dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
			if (dialog.ShowDialog() != DialogResult.OK) return null;
			return dialog.FileName.Replace('\\','/');
		}

		public static bool Save (string file, string type, string text)
		{
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.FileName = file;
			if (type.Equals("csv")) dialog.Filter = "CSV Files|*.csv";
			dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if (dialog.ShowDialog() != DialogResult.OK) return false;
			if (dialog.FileName.Length == 0) return false;
			// ASCII encoding replaces every non-ASCII character with '?'.
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			using (System.IO.Stream fs = dialog.OpenFile()) fs.Write(bytes,0,bytes.Length);
			return true;
		}

		public static bool Copy (string source, string target)
		{
			if (!File.Exists(source)) return false;
			// The target is deleted first so File.Copy can overwrite it, and the result reports
			// whether the target exists afterwards.
			if (File.Exists(target)) File.Delete(target);
			File.Copy(source,target);
			return File.Exists(target);
		}

		public static void Delete (string file)
		{
			File.Delete(file);
		}
	}
}
