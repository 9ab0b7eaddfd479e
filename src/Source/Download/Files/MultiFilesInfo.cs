/*
 * Stores one file's id, relative path, optional MD5 and size.
 */
using System;

namespace Rennevex.Launcher.Source.Download.Files
{
    [Serializable]
	class MultiFilesInfo
	{
		public int id { get; set; }			//ID号
		public string dest { get; set; }     //文件存储的相对路径
		public string? md5 { get; set; }		//文件的MD5
		public long size { get; set; }      //文件的大小

		/// <summary>
		/// Compares by id only, so two unsaved records both with id 0 are equal even with different
		/// paths; GetHashCode matches this.
		/// </summary>
		public override bool Equals(object? obj)
		{
			return obj is MultiFilesInfo info &&
				   id == info.id;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(id);
		}
	}
}
