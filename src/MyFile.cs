/*
 * Wraps common file and directory operations from System.IO so that each call writes a START log
 * line before the operation and an END line after it. Copy and Move with overwrite reuse
 * DeleteDirectory to clear a directory that occupies the destination path.
 * DeleteFileOrDirectoryIfExists checks the path's kind and then routes it to DeleteDirectory or
 * Delete.
 */
using System;
namespace POPCORN
{
    /// <summary>
    /// ログ出力付きのファイル操作
    /// </summary>
    internal static class MyFile
    {
        /// <summary>
        /// ファイルをコピーします。
        /// </summary>
        ///<param name="sourceFileName">コピー元のファイル</param>
        /// <param name="destFileName">コピー先のファイル。上書き時に同名のディレクトリが存在する場合は削除される。</param>
        /// <param name="overwrite">コピー先のファイルが存在している場合の上書き要否</param>
        public static void Copy(string sourceFileName, string destFileName, bool overwrite = false)
        {
            // There is no try/finally, so if the operation throws, the START line is logged with
            // no matching END line, which marks the failed step in the log.
            Global.Log.Info($"FILE Copy {(overwrite ? "OVERWRITE" : "")} START：{sourceFileName} TO {destFileName}");

            // File.Copy can only replace a file, so a directory at the destination path would make
            // it fail even with overwrite. That directory is deleted first, including everything
            // inside it. Without overwrite, any existing file or directory at the destination
            // makes File.Copy throw.
            if (overwrite && System.IO.Directory.Exists(destFileName))
            {
                DeleteDirectory(destFileName);
            }
            System.IO.File.Copy(sourceFileName, destFileName, overwrite);

            Global.Log.Info($"FILE Copy {(overwrite ? "OVERWRITE" : "")} END：{sourceFileName} TO {destFileName}");
        }

        /// <summary>
        /// 指定したパスにすべてのディレクトリおよびサブディレクトリを作成します。
        /// </summary>
        /// <param name="path">作成するディレクトリのパス</param>
        public static void CreateDirectory(string path)
        {
            Global.Log.Info($"DIRECTORY CreateDirectory START：{path}");

            // Directory.CreateDirectory also creates any missing parent directories and does not
            // fail if the directory already exists.
            System.IO.Directory.CreateDirectory(path);

            Global.Log.Info($"DIRECTORY CreateDirectory END：{path}");
        }

        /// <summary>
        /// 指定したパスのファイルを削除します。
        /// </summary>
        /// <param name="path">削除するファイルのパス</param>
        /// <exception cref="System.IO.DirectoryNotFoundException"></exception>
        /// <exception cref="System.IO.IOException">指定したファイルは使用中です</exception>
        /// <exception cref="System.IO.UnauthorizedAccessException">ファイルが読み取り専用です</exception>
        public static void Delete(string path)
        {
            Global.Log.Info($"FILE Delete START：{path}");

            // File.Delete does not throw when the file itself is missing, but it throws
            // DirectoryNotFoundException when the containing directory does not exist.
            System.IO.File.Delete(path);

            Global.Log.Info($"FILE Delete END：{path}");
        }

        /// <summary>
        /// 指定したパスのディレクトリを削除します。
        /// </summary>
        /// <param name="path">削除するディレクトリのパス</param>
        /// <exception cref="System.IO.DirectoryNotFoundException"></exception>
        /// <exception cref="System.IO.IOException">ディレクトリ内の1つ以上のディレクトリまたはファイルが使用中であるため、このディレクトリを削除できません</exception>
        /// <exception cref="System.IO.UnauthorizedAccessException">ディレクトリ内の 1 つ以上のディレクトリまたはファイルに、呼び出し元について読み取り専用アクセス許可がありません</exception>
        public static void DeleteDirectory(string path)
        {
            Global.Log.Info($"DIRECTORY Delete START：{path}");

            // The recursive flag removes a non-empty directory together with all its files and
            // subdirectories.
            System.IO.Directory.Delete(path, true);

            Global.Log.Info($"DIRECTORY Delete END：{path}");
        }

        /// <summary>
        /// ファイルかフォルダが存在する場合は削除します。
        /// </summary>
        /// <param name="path">削除するファイルまたはディレクトリのパス</param>
        /// <exception cref="System.IO.DirectoryNotFoundException"></exception>
        /// <exception cref="System.IO.IOException">ディレクトリ内の1つ以上のディレクトリまたはファイルが使用中であるため、このディレクトリを削除できません</exception>
        /// <exception cref="System.IO.UnauthorizedAccessException">ディレクトリ内の 1 つ以上のディレクトリまたはファイルに、呼び出し元について読み取り専用アクセス許可がありません</exception>
        public static void DeleteFileOrDirectoryIfExists(string path)
        {
            // One path names either a directory or a file, so at most one of the two branches
            // deletes. For example, if "out" is a folder, only the first branch runs, and the
            // second check then finds nothing. A path that does not exist passes both checks, so
            // nothing is deleted or logged.
            if (System.IO.Directory.Exists(path))
            {
                DeleteDirectory(path);
            }

            if (System.IO.File.Exists(path))
            {
                Delete(path);
            }
        }

        /// <summary>
        /// ファイルを移動します
        /// </summary>
        /// <param name="sourceFileName">移動元のファイル</param>
        /// <param name="destFileName">移動先のファイル</param>
        /// <param name="overwrite">移動先のファイルが存在する場合は上書きして移動する。同名のディレクトリが存在する場合は削除する</param>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        /// <exception cref="System.IO.IOException">すでに存在している</exception>
        public static void Move(string sourceFileName, string destFileName, bool overwrite = false)
        {
            Global.Log.Info($"FILE MOVE START：{sourceFileName} to {destFileName}" + (overwrite ? " OVERWRITE" : ""));
            if (overwrite && System.IO.Directory.Exists(destFileName))
            {
                DeleteDirectory(destFileName);
            }
            // With overwrite set to false, an existing file at the destination makes File.Move
            // throw IOException.
            System.IO.File.Move(sourceFileName, destFileName, overwrite);
            Global.Log.Info($"FILE MOVE END：{sourceFileName} to {destFileName}" + (overwrite ? " OVERWRITE" : ""));
        }

        /// <summary>
        /// ファイルを書き込みます。
        /// </summary>
        /// <param name="path">ファイルのパス</param>
        /// <param name="contents">ファイルに書き込む文字列</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static void WriteAllText(string path, string contents)
        {
            Global.Log.Info($"FILE WriteAllText START：{path}");

            // File.WriteAllText creates the file, or truncates it if it already exists, and writes
            // the text as UTF-8.
            System.IO.File.WriteAllText(path, contents);

            Global.Log.Info($"FILE WriteAllText END：{path}");
        }
    }
}
