/*
 * Wraps a log4net logger that writes to a file named after the logger and the weekday, in a
 * POPCORN folder under the temp directory. The constructor deletes that file if it was last
 * written on an earlier date, so each weekday file holds only today's entries. Activate must then
 * run once to build the logger and attach a file appender. After that, the string overloads write
 * only when their level is enabled. The Exception overloads format the exception with
 * ErrorMessage, log it and return the same text.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;
using log4net.Repository.Hierarchy;

namespace POPCORN
{
    /// <summary>
    /// Loggerクラス：ログ実装ロジック
    /// </summary>
    public class LoggerImpl
    {
        /// <summary>
        /// Logger name, also used as the appender name and the file-name prefix, which is how
        /// Activate and SaveOnce find the same appender.
        /// </summary>
        private readonly string _name;
        public LoggerImpl(string _name)
        {
            this._name = _name;
            // Files are named by weekday number, so without this check the same weekday next week
            // would append to old entries. Example: file _3.Log last written a week ago is
            // deleted, while one written earlier today is kept.
            if (File.Exists(FilePath))
            {
                if (File.GetLastWriteTime(FilePath).Date != DateTime.Now.Date)
                {
                    File.Delete(FilePath);
                }
            }
        }
        /// <summary>
        /// Null until Activate runs; the string overloads test for null and then write nothing.
        /// </summary>
        private ILog Log { get; set; }

        /// <summary>
        /// ログファイル出力先
        /// </summary>
        public static string DirPath
        {
            // GetDirectoryName drops the trailing separator of the temp path before POPCORN is
            // joined as a subfolder.
            get { return Path.Combine(Path.GetDirectoryName(Path.GetTempPath())!, "POPCORN"); }
        }
        public string FilePath
        {
            // Recomputed on each read, so it follows the current day. Example: name "App" on a
            // Wednesday gives DirPath\App_3.Log, as DayOfWeek runs from 0 for Sunday to 6 for
            // Saturday.
            get {return DirPath + "\\" + _name + "_" + ((int)DateTime.Now.DayOfWeek).ToString("d") + ".Log"; }
        }

        /// <summary>
        /// ロガー生成
        /// </summary>
        /// <param name="level"></param>
        internal void Activate(string level)
        {
            // Repeated calls do nothing, so the root never gets a second appender from this
            // instance.
            if (Log == null)
            {
                var hierarchy = (Hierarchy)LogManager.GetRepository();
                hierarchy.LoggerFactory.CreateLogger(hierarchy, _name);
                var logger = hierarchy.GetLogger(_name, hierarchy.LoggerFactory);

                // Fields in order: timestamp with milliseconds, the host name property, user name,
                // level padded to five characters, thread, then the message and a newline.
                var patternLayout = new log4net.Layout.PatternLayout
                {
                    ConversionPattern = @"[%d{yyyy/MM/dd HH:mm:ss.fff} %P{log4net:HostName} %w %-5p #%t] %m%n"
                };
                // The pattern is parsed only when ActivateOptions runs, so this must follow
                // setting ConversionPattern.
                patternLayout.ActivateOptions();

                var fileAppender = new log4net.Appender.FileAppender
                {
                    Name = _name,
                    File = FilePath,
                }; // 出力ファイル名

                fileAppender.ActivateOptions();

                fileAppender.Layout = patternLayout;
                fileAppender.AppendToFile = true;
                // MinimalLock holds the file open only while a write is in progress, so other
                // processes can read it between writes. The ActivateOptions call below applies
                // these settings.
                fileAppender.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
                fileAppender.ActivateOptions();

                // Added to the root, so loggers in this repository write to this file. SaveOnce
                // looks the appender up on the root by _name.
                logger.Hierarchy.Root.AddAppender(fileAppender);
                // LevelMap finds the level by its name, such as "INFO". The lines below list the
                // names from most to least severe.
                logger.Level = hierarchy.LevelMap[level]; // ログレベル
                // Fatal：致命的なエラー
                // Error：一般問題
                // Warn ：要注意な状態
                // Info ：システムの動作としての情報
                // Debug：デバッグのための情報

                BasicConfigurator.Configure(hierarchy, fileAppender);
                // Fetched by the same name so writes go through the logger configured above.
                Log = LogManager.GetLogger(_name);
            }
        }

        /// <summary>
        /// ログを個別出力する
        /// </summary>
        /// <param name="changeName"></param>
        /// <param name="content"></param>
        public void SaveOnce(string changeName, string content)
        {
            // Loggerを取得したいNameを指定してあげます
            var log = LogManager.GetLogger(_name);

            // 取得したロガーくんのAppender(FileAppenderくんのバージョン)を
            // Cast演算してあげます
            var appender = ((Hierarchy)log.Logger.Repository).Root.GetAppender(_name)
                as log4net.Appender.FileAppender;

            // ログファイルの格納先とファイル名を指定して反映させます
            appender.File = DirPath + "\\" +
                changeName + "_" + ((int)DateTime.Now.DayOfWeek).ToString("d") + ".Log";

            // おきまり
            appender.ActivateOptions();

            // 出力文言を記載
            Log.Info(content);

            // 元に戻しておこう。
            appender.File = DirPath + "\\" + 
                _name + "_" + ((int)DateTime.Now.DayOfWeek).ToString("d") + ".Log";
            // Switches the appender back to _name's file for later writes. Until this runs, writes
            // through the root go to changeName's file. Example: changeName "Report" on a Monday
            // sends the content to Report_1.Log.
            appender.ActivateOptions();
        }

        /// <summary>
        /// ログ出力：DEBUG
        /// </summary>
        /// <param name="ex"></param>
        public string Debug(Exception ex)
        {
            // Log is used without a null check here, so Activate must have run. The formatted text
            // is logged at DEBUG, and the same text is returned to the caller.
            Log.Debug(ErrorMessage(ex));
            return ErrorMessage(ex);
        }
        /// <summary>
        /// ログ出力：INFO
        /// </summary>
        /// <param name="ex"></param>
        public string Info(Exception ex)
        {
            Log.Info(ErrorMessage(ex));
            return ErrorMessage(ex);
        }
        /// <summary>
        /// ログ出力：WARN
        /// </summary>
        /// <param name="ex"></param>
        public string Warn(Exception ex)
        {
            Log.Warn(ErrorMessage(ex));
            return ErrorMessage(ex);
        }
        /// <summary>
        /// ログ出力：ERROR
        /// </summary>
        /// <param name="ex"></param>
        public string Error(Exception ex)
        {
            Log.Error(ErrorMessage(ex));
            return ErrorMessage(ex);
        }
        /// <summary>
        /// ログ出力：FATAL
        /// </summary>
        /// <param name="ex"></param>
        public string Fatal(Exception ex)
        {
            // Same pattern at FATAL. The written and returned text match because ErrorMessage is
            // deterministic for the same exception.
            Log.Fatal(ErrorMessage(ex));
            return ErrorMessage(ex);
        }

        /// <summary>
        /// ログ出力：DEBUG
        /// </summary>
        /// <param name="str"></param>
        public void Debug(string str)
        {
            // Nothing is written before Activate or when the configured level is above DEBUG.
            if (Log != null && Log.IsDebugEnabled)
            {
                Log.Debug(str);
            }
        }
        /// <summary>
        /// ログ出力：INFO
        /// </summary>
        /// <param name="str"></param>
        public void Info(string str)
        {
            if (Log != null && Log.IsInfoEnabled)
            {
                Log.Info(str);
            }
        }
        /// <summary>
        /// ログ出力：WARN
        /// </summary>
        /// <param name="str"></param>
        public void Warn(string str)
        {
            if (Log != null && Log.IsWarnEnabled)
            {
                Log.Warn(str);
            }
        }
        /// <summary>
        /// ログ出力：ERROR
        /// </summary>
        /// <param name="str"></param>
        public void Error(string str)
        {
            if (Log != null && Log.IsErrorEnabled)
            {
                Log.Error(str);
            }
        }
        /// <summary>
        /// ログ出力：FATAL
        /// </summary>
        /// <param name="str"></param>
        public void Fatal(string str)
        {
            if (Log != null && Log.IsFatalEnabled)
            {
                Log.Fatal(str);
            }
        }

        /// <summary>
        /// ログ出力：INFO/WARN/ERROR (message with the exception, as the callers write it)
        /// </summary>
        public void Info(string str, Exception ex) { Info(str + ErrorMessage(ex)); }
        /// <summary>
        /// ErrorMessage text starts with a newline, so the exception report begins on the line
        /// after str.
        /// </summary>
        public void Warn(string str, Exception ex) { Warn(str + ErrorMessage(ex)); }
        public void Error(string str, Exception ex) { Error(str + ErrorMessage(ex)); }

        /// <summary>
        /// ログ出力：DEBUG
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void Debug(string format, params object[] args)
        {
            if (Log != null && Log.IsDebugEnabled)
            {
                // Formatting happens inside the level check, so it costs nothing when DEBUG is
                // off. A placeholder with no matching argument throws FormatException only when
                // the level is enabled.
                Log.Debug(string.Format(format, args));
            }
        }
        /// <summary>
        /// ログ出力：INFO
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void Info(string format, params object[] args)
        {
            if (Log != null && Log.IsInfoEnabled)
            {
                Log.Info(string.Format(format, args));
            }
        }
        /// <summary>
        /// ログ出力：WARN
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void Warn(string format, params object[] args)
        {
            if (Log != null && Log.IsWarnEnabled)
            {
                Log.Warn(string.Format(format, args));
            }
        }
        /// <summary>
        /// ログ出力：ERROR
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void Error(string format, params object[] args)
        {
            if (Log != null && Log.IsErrorEnabled)
            {
                Log.Error(string.Format(format, args));
            }
        }
        /// <summary>
        /// ログ出力：FATAL
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public void Fatal(string format, params object[] args)
        {
            if (Log != null && Log.IsFatalEnabled)
            {
                Log.Fatal(string.Format(format, args));
            }
        }

        /// <summary>
        /// エラーメッセージを編集します。
        /// </summary>
        /// <param name="e">例外</param>
        /// <returns>エラーメッセージ文字列</returns>
        public static string ErrorMessage(Exception e)
        {
            // Builds blank-line-separated blocks: type, HRESULT in hexadecimal, Source,
            // TargetSite, stack trace and message. A negative HResult prints as its unsigned bit
            // pattern, for example -2146233088 becomes 0x80131500.
            string str = "\n" +
                Properties.Resources.CommonErrorType + "\n" + e.GetType() + "\n" +
                "\n" + "【HRESULT】" + "\n" + "0x" + e.HResult.ToString("X") +
                "\n" + "\n" + "【Source】" + "\n" + e.Source +
                "\n" + "\n" + "【TargetSite】" + "\n" + e.TargetSite +
                "\n" + "\n" + Properties.Resources.CommonStackTrace + "\n" + e.StackTrace +
                "\n" + "\n" + "【Message】" + "\n" + e.Message +
                "\n" + "\n";
            if (e.InnerException != null)
            {
                // Recurses along the inner-exception chain, adding a full block after each heading
                // until InnerException is null.
                str += "【InnerException】" + ErrorMessage(e.InnerException);
            }
            return str;
        }
    }
}
