/*
 * Asks the user once, then deletes each folder path listed line by line in the shared "Instance"
 * file under the common application data folder, gathering failures into one message box. It then
 * removes the "Instance" and "Registry" files, and the data folder and its parent if they are
 * empty. DeleteUserDirs must run before DeleteRegistryKeys, because DeleteRegistryKeys deletes the
 * list that DeleteUserDirs reads. Any exception that escapes reaches Main, which shows it as text.
 */
#region Using directives

using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

#endregion

namespace CleanUpSEWindows
{
	public class MainClass
	{
		private const string CLASS_NAME = "Main";
		
		[STAThread]
		static void Main()
		{
			try
			{
				// Only Yes continues. No, or closing the box, leaves everything untouched.
				DialogResult result = MessageBox.Show("Do you want to delete all users' saved virtual presentations?", "Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
				if (result == DialogResult.Yes)
				{
					DeleteUserDirs();
					DeleteRegistryKeys();
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.ToString());
			}
		}
		
		//
		// Will open the file and return the filestream or null if the file is not found.
		//
		private static StreamReader ReadFromFile(string fileName)
		{
			try 
			{
				string serverFolder = Environment.GetFolderPath(
					Environment.SpecialFolder.CommonApplicationData) + "\\Ixdalia AB\\Slide Executive Windows Edition";
				
				string serverFilePath = serverFolder + "\\" + fileName;
				if (File.Exists(serverFilePath))
				{
					// The caller must close the returned reader. A null result means there is no
					// list, so no user folders are deleted.
					return File.OpenText(serverFilePath);
				}
				return null;
			}
			catch (Exception exception)
			{
				throw exception;
			}
		}
		
		//
		// Deletes all the saved personal data folders.
		//
		private static void DeleteUserDirs()
		{
			try 
			{
				bool errorOccured = false;
				
				StringBuilder errorFolders = new StringBuilder("Could not delete the following folders:\n\n");
				
				StreamReader reader = ReadFromFile("Instance");
				if (reader != null)
				{
					while(!reader.EndOfStream)
					{
						string folder = reader.ReadLine();
						try 
						{
							// Recursive delete removes the whole folder tree. A path that is
							// already gone is not counted as a failure.
							Directory.Delete(folder, true);
						}
						catch (DirectoryNotFoundException) {}
						catch (Exception)
						{
							errorOccured = true;
							errorFolders.Append(folder + "\n");
						}
					}
					reader.Close();
					reader = null;
				}
				
				// The box appears only if at least one folder failed, so the header text alone is
				// never shown.
				if (errorOccured)
				{	
					errorFolders.Append("\nPlease delete these folders manually.");
					MessageBox.Show(errorFolders.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			}
			catch (Exception exception)
			{
				throw exception;
			}
		}

		//
		// Deletes the shared data files and folders of Slide Executive Windows Edition.
		//
		private static void DeleteRegistryKeys()
		{
			try 
			{
				string serverFolder = Environment.GetFolderPath(
					Environment.SpecialFolder.CommonApplicationData) + "\\Ixdalia AB\\Slide Executive Windows Edition";
				
				//
				// trying to delete special files
				//
				string[] specialFiles = new string[] { serverFolder + "\\Instance", 
					                                   serverFolder + "\\Registry" };
				
				foreach(string file in specialFiles)
				{
					if (File.Exists(file))
					{
						try
						{
							// Clearing the attributes first lets a read-only file be deleted.
							// Failures are ignored.
							File.SetAttributes(file, FileAttributes.Normal);
							File.Delete(file);
						}
						catch (Exception) {}
					}
				}
				
				//
				// trying to delete the directories
				//
				DirectoryInfo directory = new DirectoryInfo(serverFolder);
				
				// The data folder comes first so its parent may be empty when its turn comes.
				// Delete without recursion removes only an empty folder, so a folder with anything
				// left in it stays.
				string[] folders = new string[] {   serverFolder,
					                                directory.Parent.FullName };
				foreach(string folder in folders)
				{
					if (Directory.Exists(folder))
					{
						try
						{
							directory = new DirectoryInfo(folder);
							directory.Attributes = FileAttributes.Directory | 
								                    FileAttributes.Normal;
							directory.Delete();
						}
						catch (Exception) {}
					}
				}
			}
			catch (Exception exception)
			{
				throw exception;
			}
		}
	}
}
