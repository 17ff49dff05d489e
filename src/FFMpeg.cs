/*
 * Drives the bundled ffmpeg and ffprobe executables to inspect, cut, join, convert and subtitle
 * movie and audio files. Every operation formats a command line and passes it to ExecuteProcess,
 * which blocks until the tool exits, logs the run, and throws InvalidDataException on a nonzero
 * exit code. An instance probes its movie once in the constructor and keeps ffprobe's key/value
 * pairs in Detail, which Duration and the editing methods read. InsertImage and Cutout chain Trim,
 * a split command and Concat through fixed-name files in the POPCORN temp directory. They then
 * copy the final tmp.mp4 over the source movie and delete the intermediates in finally blocks. The
 * static helpers work on explicit paths and share only ExecuteProcess and the Processes registry.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace POPCORN
{
    /// <summary>
    /// http://ffmpeg.org/ffmpeg.html
    /// http://zetcode.com/video/ffmpeg/
    /// https://trac.ffmpeg.org/wiki/Scaling
    /// </summary>
    public class FFMpeg
    {
        /// <summary>
        /// 音声ナレーションから作った一時的なMP4ファイル名
        /// </summary>
        private const string TmpNoteMP4 = "tmpnote.mp4";
        /// <summary>
        /// 分割した動画の先頭部
        /// </summary>
        private const string HeadMP4 = "head.mp4";
        /// <summary>
        /// 分割した動画の終了部
        /// </summary>
        private const string TailMP4 = "tail.mp4";
        /// <summary>
        /// ナレーションの無音mp3ファイル名
        /// </summary>
        private const string SilentMP3 = "silent.mp3";
        /// <summary>
        /// ffmepgのconcat(結合)に使用する一時ファイル名
        /// </summary>
        private const string ConcatStrFile = "concat.txt";
        /// <summary>
        /// POPCORNの出力動画の一時ファイル名
        /// </summary>
        private const string TmpFileName = "tmp.mp4";

        /// <summary>
        /// Resolved through Global.GetPopcornTempFileName on every access, so it always points into
        /// the POPCORN temp directory.
        /// </summary>
        private static string TmpInfoJsonPath => Global.GetPopcornTempFileName("tmpmovieinfo.json");
        /// <summary>
        /// プロセス
        /// </summary>
        public static Dictionary<string, Process> Processes = new Dictionary<string, Process>();
        /// <summary>
        /// 選択された動画の長さ
        /// </summary>
        public TimeSpan Duration => TimeSpan.FromSeconds(Convert.ToDouble(this.Detail["duration"], System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// アスペクト比を動画の解像度にあわせているかどうか
        /// </summary>
        public object GetAspectMatchInfo
        {
            // Reduces the pixel size by its greatest common divisor and compares the result, as
            // text, with ffprobe's display_aspect_ratio. 1920x1080 gives gcd 120 and ratio 16:9,
            // which matches "16:9"; 1440x1080 shown at 16:9 reduces to 4:3 and does not match.
            get
            {
                // Detail lookups throw KeyNotFoundException when ffprobe reported no width or
                // height for the movie.
                int width = Convert.ToInt32(this.Detail["width"]);
                int height = Convert.ToInt32(this.Detail["height"]);

                int gcd = Gcd(width, height);
                int x = width / gcd;
                int y = height / gcd;
                // Each side of the reduced ratio must equal the matching side of
                // display_aspect_ratio exactly as a string.
                var isMatch = x.ToString() == this.Detail["display_aspect_ratio"].Split(':')[0] && y.ToString() == this.Detail["display_aspect_ratio"].Split(':')[1];
                if (this.Detail["display_aspect_ratio"].Contains("N/A"))
                {
                    isMatch = true;
                }
                // The result is an anonymous object, so callers read IsMatch, Width, Height, Ratio
                // and DispRatio through reflection or dynamic.
                return new
                {
                    IsMatch = isMatch,
                    Width = this.Detail["width"],
                    Height = this.Detail["height"],
                    Ratio = x.ToString() + ":" + y.ToString(),
                    DispRatio = this.Detail["display_aspect_ratio"],
                };
            }
        }

        /// <summary>
        /// Supplies the movie and thumbnail paths that the instance methods read and overwrite.
        /// </summary>
        public MovieInfo _MovieInfo { get; private set; }
        /// <summary>
        /// Filled once by the constructor. The methods that rewrite the movie file do not reprobe
        /// it, so Duration and the size keep describing the file as first probed.
        /// </summary>
        public Dictionary<string, string> Detail { get; private set; }
        public static string FfmpegPath
        {
            get
            {
                // Chooses by the bitness of the operating system, not of the running process, and
                // looks in the Resources folder beside the application executable.
                if (Environment.Is64BitOperatingSystem)
                {
                    return Path.Combine(Path.GetDirectoryName(App.ExecutablePath), "Resources", "ffmpeg64.exe");
                }
                else
                {
                    return Path.Combine(Path.GetDirectoryName(App.ExecutablePath), "Resources", "ffmpeg32.exe");
                }
            }
        }
        /// <summary>
        /// ffprobeの実行ファイルのパス
        /// </summary>
        static string FfprobePath
        {
            get
            {
                // Same 64-bit or 32-bit choice and Resources folder as FfmpegPath, for the ffprobe
                // build.
                if (Environment.Is64BitOperatingSystem)
                {
                    return Path.Combine(Path.GetDirectoryName(App.ExecutablePath), "Resources", "ffprobe64.exe");
                }
                else
                {
                    return Path.Combine(Path.GetDirectoryName(App.ExecutablePath), "Resources", "ffprobe32.exe");
                }
            }
        }

        /// <summary>
        /// Runs ffprobe at once, so constructing an instance throws the ExecuteProcess exception
        /// when the movie cannot be probed.
        /// </summary>
        public FFMpeg(MovieInfo _movieInfo)
        {
            this._MovieInfo = _movieInfo;
            this.Detail = GetMovieInfo(this._MovieInfo.AbsMovieFileName);
        }

        /// <summary>
        /// ムービー情報を取得します。
        /// </summary>
        /// <param name="AbsMovieFileName"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetMovieInfo(string AbsMovieFileName)
        {
            // Parses ffprobe's key=value lines into a flat dictionary. A key that appears in
            // several stream or format sections keeps the last value read. Only the text between
            // the first and second '=' is stored, so "a=b=c" gives "b". Each stream's codec_name
            // is also kept under codec_name_ and its codec_type, e.g. codec_name_audio.
            var ret = FFMpeg.ExecuteProcess(FfprobePath, string.Format("-show_format -show_streams \"{0}\"", AbsMovieFileName));
            var info = new Dictionary<string, string>();
            var codecName = "";
            // ExecuteProcess has already removed every '\r', so splitting on '\n' yields clean
            // lines; section markers such as [STREAM] have no '=' and are skipped.
            foreach (var i in ret.Split('\n').ToList())
            {
                if (i.Contains('='))
                {
                    var pair = i.Split('=');
                    info[pair[0]] = pair[1];
                    // Relies on codec_type coming after codec_name inside the same stream section;
                    // otherwise the type would be paired with the previous stream's codec.
                    if (pair[0] == "codec_name") codecName = pair[1];
                    if (pair[0] == "codec_type") info["codec_name_" + pair[1]] = codecName;
                }
            }
            return info;
        }

        /// <summary>
        /// 指定した引数でプロセスを起動する
        /// </summary>
        /// <param name="exePath"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public static string ExecuteProcess(string exePath, string arguments)
        {
            // The using block disposes the Process handle whether the run returns or throws.
            using (var proc = new Process())
            {
                // Output and error are redirected so they can be returned and logged. The tool
                // runs with the POPCORN temp directory as its working directory, so relative paths
                // in arguments resolve there.
                proc.StartInfo = new ProcessStartInfo(exePath)
                {
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Global.GetPopcornTempDirName(),
                };

                // Full command line, kept only for the log entries.
                var cmd = proc.StartInfo.FileName + " " + arguments;

                Global.Log.Info("START: " + cmd);

                proc.Start();

                // Registered under its argument string while it runs. Dictionary.Add throws
                // ArgumentException if a still-running process used the identical argument string.
                lock (Processes)
                {
                    Processes.Add(arguments, proc);
                }

                // stdout is drained asynchronously while stderr is read synchronously. Reading the
                // two pipes one after the other could stall once the unread pipe's buffer fills
                // and the tool stops writing.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var stderr = proc.StandardError.ReadToEnd();
                var stdout = stdoutTask.Result;
                // Called after both streams reached end of file, so ExitCode is valid on the next
                // line.
                proc.WaitForExit();

                var exitCode = proc.ExitCode;

                Global.Log.Info("END: " + proc.StartInfo.FileName + " ExitCode = " + exitCode);
                // Command, exit code and both streams, with carriage returns removed, are handed
                // to SaveOnce under the key cmd.
                Global.Log.SaveOnce("cmd",
                                    Environment.NewLine + "Command: " + cmd + Environment.NewLine +
                                    "ExitCode = " + exitCode + Environment.NewLine +
                                    "----------------------------------< stdout >----------------------------------" + Environment.NewLine +
                                    stdout.Replace("\r", "") + Environment.NewLine +
                                    "----------------------------------< stderr >----------------------------------" + Environment.NewLine +
                                    stderr.Replace("\r", "") + Environment.NewLine
                                   );
                // Unregistered before the exit code is checked, so a failed run does not stay in
                // Processes.
                lock (Processes)
                {
                    Processes.Remove(arguments);
                }
                if (exitCode != 0)
                {
                    // Keeps at most the last two '\r'-separated pieces of stderr. For pieces a, b,
                    // c the message ends with b and c joined by '\r' after the fixed prefix.
                    var stderrArray = stderr.Split('\r');
                    if (stderrArray.Count() > 2)
                    {
                        stderrArray = stderrArray.Skip(stderrArray.Count() - 2).ToArray();
                    }
                    throw new InvalidDataException("....." + "\r" + string.Join("\r", stderrArray));
                }
                // Carriage returns are removed so callers can split on '\n' alone.
                return stdout.Replace("\r", "");
            }
        }

        /// <summary>
        /// PowerPointインポート用の動画に変換する。
        /// </summary>
        /// <param name="absoluteSourcePath"></param>
        /// <param name="absoluteDestPath"></param>
        public static void ConvertToImport(string absoluteSourcePath, string absoluteDestPath)
        {
            // Re-encodes the video track to H.264 at 15 frames per second into the destination
            // path.
            var arg = string.Format("-i \"{0}\" -vcodec libx264 -r 15 \"{1}\"", absoluteSourcePath, absoluteDestPath);
            FFMpeg.ExecuteProcess(FfmpegPath, arg);
        }
        /// <summary>
        /// サムネイル画像を作るメソッド
        /// </summary>
        /// <param name="positionSec"></param>
        /// <param name="absoluteThumbPath"></param>
        public void MakeThumbnail(int positionSec = 0, string absoluteThumbPath = null)
        {
            if (absoluteThumbPath == null)
            {
                // Without a path the image goes to the movie's own thumbnail file.
                absoluteThumbPath = this._MovieInfo.AbsThumbFileName;
            }

            double position = positionSec;

            //動画の長さと同じサムネイルを作ろうとすると最終サムネイルではなく空のサムネイルが作成される(汗を流すシーン)が、
            //0.1秒戻すとサムネイルが作成される。0.1秒戻しても動画の最終フレームとサムネイルが一致しているように見えるので0.1秒の補正をする
            if (positionSec == this.Duration.TotalSeconds) 
            {
                // Runs only when the duration is a whole number of seconds equal to positionSec,
                // since an int is compared with a double. A 12.0 s movie asked for second 12 seeks
                // to 11.9.
                position = this.Duration.TotalSeconds - 0.1;
            }

            // -ss before -i seeks the input before decoding, -vframes 1 writes one image, and -y
            // overwrites an existing thumbnail.
            var arg = string.Format("-y -ss {0} -i \"{1}\" -vframes 1 -f image2 \"{2}\"", position.ToString(), this._MovieInfo.AbsMovieFileName, absoluteThumbPath);
            FFMpeg.ExecuteProcess(FfmpegPath, arg);
        }


        /// <summary>
        /// Inserts the still image at MovieInfo.AbsTmpNoteName, shown for spanSec seconds with
        /// silent audio, at positionSec and overwrites the movie with the result. The movie needs
        /// an audio stream, because sample_rate and channels are read from Detail.
        /// </summary>
        public void InsertImage(int positionSec, int spanSec)
        {
            try
            {
                // Leftovers from an earlier run are deleted first because these two ffmpeg
                // commands pass no -y.
                MyFile.Delete(Global.GetPopcornTempFileName(SilentMP3));
                //無音mp3の作成
                var arg = string.Format("-f lavfi -i aevalsrc=0:s=8000:d={0} \"{1}\"", spanSec.ToString(), Global.GetPopcornTempFileName(SilentMP3));
                FFMpeg.ExecuteProcess(FfmpegPath, arg);

                MyFile.Delete(Global.GetPopcornTempFileName(TmpNoteMP4));
                // Builds the clip at 15 fps with the movie's width:height, sample rate and channel
                // count, so its streams line up with the movie's for the join. -t spanSec ends the
                // otherwise endless image loop.
                arg = string.Format("-loop 1 -i \"{0}\" -i \"{5}\" -c:v libx264 -vf format=pix_fmts=yuv420p -t {1} -r {2} -s {3} -ar {6} -ac {7} \"{4}\"",
                    MovieInfo.AbsTmpNoteName, spanSec.ToString(),
                    "15",
                    this.Detail["width"] + ":" + this.Detail["height"],
                    Global.GetPopcornTempFileName(TmpNoteMP4),
                    Global.GetPopcornTempFileName(SilentMP3),
                    this.Detail["sample_rate"],
                    this.Detail["channels"]
                    );
                // A position of 0 prepends the clip, and a position equal to the whole seconds of
                // the duration appends it (a 12.7 s movie appends at 12). Any other position
                // splits the movie in two around the clip.
                FFMpeg.ExecuteProcess(FfmpegPath, arg);
                //静止画を挿入
                if (positionSec == 0)
                {
                    //先頭に挿入
                    this.Concat(new string[] {
                        Global.GetPopcornTempFileName(TmpNoteMP4),
                        this._MovieInfo.AbsMovieFileName
                    });
                }
                else if (positionSec == (int)this.Duration.TotalSeconds)
                {
                    //最後に挿入
                    this.Concat(new string[] {
                       this._MovieInfo.AbsMovieFileName,
                       Global.GetPopcornTempFileName(TmpNoteMP4),
                    });
                }
                else
                {
                    //途中に挿入
                    arg = string.Format("-i \"{0}\" -ss 00:00:00 -to {1} \"{2}\" -ss {3} -to {4} \"{5}\"",
                          this._MovieInfo.AbsMovieFileName,
                          positionSec.ToString(),
                          Global.GetPopcornTempFileName(HeadMP4),
                          positionSec.ToString(),
                          this.Duration.ToString(),
                          Global.GetPopcornTempFileName(TailMP4));
                    // One ffmpeg run writes two outputs: head.mp4 from 0 to positionSec and
                    // tail.mp4 from positionSec to Duration written as a TimeSpan, e.g.
                    // 00:00:12.7000000.
                    FFMpeg.ExecuteProcess(FfmpegPath, arg);
                    this.Concat(new string[] {
                      Global.GetPopcornTempFileName(HeadMP4),
                      Global.GetPopcornTempFileName(TmpNoteMP4),
                      Global.GetPopcornTempFileName(TailMP4)
                    });
                }
                // Concat leaves its result in tmp.mp4, which replaces the original movie only
                // after every earlier step succeeded.
                MyFile.Copy(Global.GetPopcornTempFileName(TmpFileName), this._MovieInfo.AbsMovieFileName, true);
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                // Logged here and rethrown unchanged so callers still see the original exception.
                throw;
            }
            finally
            {
                // Cleanup runs on success and failure alike.
                MyFile.Delete(Global.GetPopcornTempFileName(HeadMP4));
                MyFile.Delete(Global.GetPopcornTempFileName(TmpNoteMP4));
                MyFile.Delete(Global.GetPopcornTempFileName(TailMP4));
                MyFile.Delete(Global.GetPopcornTempFileName(TmpFileName));
                MyFile.Delete(Global.GetPopcornTempFileName(SilentMP3));
            }
        }

        /// <summary>
        /// Builds a multi-line report of the exception's type, HRESULT, source, target site and
        /// stack trace, then appends the same report for each inner exception by recursion. HResult
        /// is printed as unsigned hex, so -2146233088 becomes 0x80131500.
        /// </summary>
        public static string ErrorMessage(Exception e)
        {
            var msg = "\n" + POPCORN.Properties.Resources.CommonErrorType + "\n" + e.GetType() + "\n" + "\n" +
                "【HRESULT】" + "\n" + "0x" + e.HResult.ToString("X") + "\n" + "\n" +
                "【Source】" + "\n" + e.Source + "\n" + "\n" +
                "【TargetSite】" + "\n" + e.TargetSite + "\n" + "\n" +
                POPCORN.Properties.Resources.CommonStackTrace + "\n" + e.StackTrace + "\n" + "\n";
            if (e.InnerException != null)
            {
                msg += "【InnerException】" + ErrorMessage(e.InnerException);
            }
            return msg;
        }

        /// <summary>
        /// 動画のカット編集する関数
        /// </summary>
        /// <param name="startPosSec">startPosSec</param>
        /// <param name="endPosSec"></param>
        public void Cutout(int startPosSec, int endPosSec)
        {
            // Removes the span from startPosSec to endPosSec and keeps the rest of the movie.
            try
            {
                //最初からendPosもでカットする 
                if (startPosSec == 0)
                {
                    // Cutting from the start keeps only endPosSec to the end. Trim writes straight
                    // over the movie, so this branch returns before the copy below.
                    this.Trim(endPosSec, null);
                    return;
                }
                // startPosからendPosSecもでカットする 
                else if (endPosSec == (int)this.Duration.TotalSeconds)
                {
                    // Cutting through the end keeps 0 to startPosSec; the duration is truncated to
                    // whole seconds for this comparison.
                    this.Trim(0, startPosSec);
                    return;
                }
                else
                {
                    // Otherwise keeps both outer parts and joins them. For a 60 s movie,
                    // Cutout(10, 20) joins 0–10 s and 20–60 s into a 50 s result.
                    this.Trim(0, startPosSec, Global.GetPopcornTempFileName(HeadMP4));
                    this.Trim(endPosSec, (int)this.Duration.TotalSeconds, Global.GetPopcornTempFileName(TailMP4));
                    this.Concat(new string[] {
                    Global.GetPopcornTempFileName(HeadMP4),
                    Global.GetPopcornTempFileName(TailMP4),
                    });
                }

                MyFile.Copy(Global.GetPopcornTempFileName(TmpFileName), this._MovieInfo.AbsMovieFileName, true);

            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                throw;
            }
            finally
            {
                // Also runs after the two early returns.
                MyFile.Delete(Global.GetPopcornTempFileName(HeadMP4));
                MyFile.Delete(Global.GetPopcornTempFileName(TailMP4));
                MyFile.Delete(Global.GetPopcornTempFileName(TmpFileName));
            }
        }

        /// <summary>
        /// 最大公約数(ユークリッドの互除法)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static int Gcd(int a, int b)
        {
            // Euclid's algorithm; when a is smaller it restarts with the arguments swapped.
            // Gcd(1080, 1920) becomes Gcd(1920, 1080), with remainders 840, 240, 120 and 0, giving
            // 120. Gcd(n, 0) returns n.
            while (b != 0)
            {
                if (a < b)
                {
                    return Gcd(b, a);
                }
                int r = a % b;
                a = b;
                b = r;
            }
            return a;
        }

        /// <summary>
        /// 動画のカット編集をするメソッド
        /// </summary>
        /// <param name="startPosSec"></param>
        /// <param name="endPosSec"></param>
        /// <param name="absOutputPath"></param>
        public void Trim(int startPosSec, int? endPosSec, string absOutputPath = null)
        {
            // Encodes into tmp.mp4 and then copies it to absOutputPath, which defaults to the
            // movie itself. Going through the temporary file keeps ffmpeg from writing over the
            // input it is reading.
            try
            {
                if (absOutputPath == null)
                {
                    absOutputPath = this._MovieInfo.AbsMovieFileName;
                }

                var arg = "";

                // A null end keeps everything from startPosSec to the end of the movie.
                if (endPosSec == null)
                {
                    arg = string.Format("-ss {0} -i \"{1}\" \"{3}\"", startPosSec.ToString(), this._MovieInfo.AbsMovieFileName, (endPosSec - startPosSec).ToString(), Global.GetPopcornTempFileName(TmpFileName));
                }
                else
                {
                    // -t takes a length, not an end point: Trim(5, 20) produces -ss 5 -t 15.
                    arg = string.Format("-ss {0} -i \"{1}\" -t {2} \"{3}\"", startPosSec.ToString(), this._MovieInfo.AbsMovieFileName, (endPosSec - startPosSec).ToString(), Global.GetPopcornTempFileName(TmpFileName));
                }
                FFMpeg.ExecuteProcess(FfmpegPath, arg);
                MyFile.Copy(Global.GetPopcornTempFileName(TmpFileName), absOutputPath, true);
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                throw;
            }
            finally
            {
                // tmp.mp4 is always removed, so Concat and later Trim calls start without it.
                MyFile.Delete(Global.GetPopcornTempFileName(TmpFileName));
            }
        }


        /// <summary>
        /// Exports one JPEG per interval step from `from` onward into outputImageDir, each named by
        /// its seek second.
        /// </summary>
        public async System.Threading.Tasks.Task ExtractImagesAsync(string outputImageDir, TimeSpan interval, TimeSpan from, TimeSpan to, IProgress<int> iProgress = null)
        {
            // The count is truncated and at least 1. From 0 s to 10 s every 3 s gives 3 images at
            // 0, 3 and 6 s, written as 0.jpeg, 3.jpeg and 6.jpeg.
            var count = (int)((to.TotalSeconds - from.TotalSeconds) / interval.TotalSeconds);
            if (count == 0)
            {
                count = 1;
            }
            // Each seek gets its own Task.Run and its own ffmpeg process, all running at once. The
            // await finishes when every export ends and rethrows an exception from a failed one.
            var seekAndFileNames = Enumerable.Range(0, count).Select(x => new
            {
                SeekSec = (x * interval.TotalSeconds) + from.TotalSeconds,
                FileName = x,
            });

            // 画像Export　並列化 (CPUコア数に応じて)
            await Task.WhenAll(seekAndFileNames.AsParallel().Select(x => Task.Run(() =>
            {
                //画像をExport
                var absoluteOutputPath = System.IO.Path.Combine(outputImageDir, string.Format("{0}.jpeg", x.SeekSec));
                // Different seek times give different argument strings, so the parallel entries in
                // Processes do not collide; -y overwrites images left from an earlier export.
                var arg = string.Format("-y -ss {0} -i \"{1}\" -vframes 1 -f image2 \"{2}\"", x.SeekSec, this._MovieInfo.AbsMovieFileName, absoluteOutputPath);
                FFMpeg.ExecuteProcess(FfmpegPath, arg);
            })));
        }

        /// <summary>
        /// ファイル結合を実行するメソッド
        /// </summary>
        /// <param name="fileAbsoltePaths"></param>
        public void Concat(string[] fileAbsoltePaths)
        {
            // Writes a concat list of the given files in order and re-encodes them with libx264 at
            // CRF 20 into tmp.mp4, leaving that file for the caller to copy.
            try
            {
                // Removed first because the command passes no -y.
                MyFile.Delete(Global.GetPopcornTempFileName(TmpFileName));

                var path = "";
                // Each entry is wrapped as file '...' with every backslash doubled, so C:\a\b.mp4
                // is written with two backslashes before a and before b.
                foreach (var filePath in fileAbsoltePaths)
                {
                    //ターゲットの動画ファイルの絶対パス
                    path += "file '" + filePath.Replace("\\", "\\\\") + "'" + Environment.NewLine;
                }
                File.WriteAllText(Global.GetPopcornTempFileName(ConcatStrFile), path);

                // -safe 0 lets the list hold absolute paths.
                var ext = "-f concat -safe 0 -i \"" + Global.GetPopcornTempFileName(ConcatStrFile) + "\" -c:v libx264 -crf 20 \"" + Global.GetPopcornTempFileName(TmpFileName) + "\"";

                FFMpeg.ExecuteProcess(FfmpegPath, ext);

            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                throw;
            }
            finally
            {
                // The list is deleted even on failure, while tmp.mp4 stays for the caller.
                MyFile.Delete(Global.GetPopcornTempFileName(ConcatStrFile));
            }
        }

        /// <summary>
        /// 動画の結合を行う際にffmpeg の再エンコードが必要かどうかを判定する
        /// </summary>
        /// <param name="fileAbsolutePaths"></param>
        /// <returns></returns>
        public static bool NeedReencode(string[] fileAbsolutePaths)
        {
            // Null, empty or single-file input never needs re-encoding.
            if (fileAbsolutePaths == null || fileAbsolutePaths.Length <= 1)
            {
                return false;
            }
            
            // 各動画情報の取得
            var movieInfos = new List<Dictionary<string, string>>();
            // Each file is probed once with ffprobe. A missing key becomes "", so two files that
            // both lack audio still compare equal.
            movieInfos.Add(FFMpeg.GetMovieInfo(fileAbsolutePaths[0]));

            // 1つ目の情報を変数に格納
            var codec_name = movieInfos[0].ContainsKey("codec_name_video") ? movieInfos[0]["codec_name_video"] : "";
            var width = movieInfos[0].ContainsKey("width") ? movieInfos[0]["width"] : "";
            var height = movieInfos[0].ContainsKey("height") ? movieInfos[0]["height"] : "";
            var r_frame_rate = movieInfos[0].ContainsKey("r_frame_rate") ? movieInfos[0]["r_frame_rate"] : "";
            var pix_fmt = movieInfos[0].ContainsKey("pix_fmt") ? movieInfos[0]["pix_fmt"] : "";
            var codec_name_audio = movieInfos[0].ContainsKey("codec_name_audio") ? movieInfos[0]["codec_name_audio"] : "";
            var sample_rate = movieInfos[0].ContainsKey("sample_rate") ? movieInfos[0]["sample_rate"] : "";
            var channels = movieInfos[0].ContainsKey("channels") ? movieInfos[0]["channels"] : "";

            // 2つ目以降の情報を比較する
            for (int i = 1; i < fileAbsolutePaths.Length; i++)
            {
                movieInfos.Add(FFMpeg.GetMovieInfo(fileAbsolutePaths[i]));
                var _codec_name = movieInfos[i].ContainsKey("codec_name_video") ? movieInfos[i]["codec_name_video"] : "";
                var _width = movieInfos[i].ContainsKey("width") ? movieInfos[i]["width"] : "";
                var _height = movieInfos[i].ContainsKey("height") ? movieInfos[i]["height"] : "";
                var _r_frame_rate = movieInfos[i].ContainsKey("r_frame_rate") ? movieInfos[i]["r_frame_rate"] : "";
                var _pix_fmt = movieInfos[i].ContainsKey("pix_fmt") ? movieInfos[i]["pix_fmt"] : "";
                var _codec_name_audio = movieInfos[i].ContainsKey("codec_name_audio") ? movieInfos[i]["codec_name_audio"] : "";
                var _sample_rate = movieInfos[i].ContainsKey("sample_rate") ? movieInfos[i]["sample_rate"] : "";
                var _channels = movieInfos[i].ContainsKey("channels") ? movieInfos[i]["channels"] : "";

                // Returns true at the first file that differs from the first file in any of these
                // eight values, without probing the files after it.
                if (codec_name != _codec_name || width != _width || height != _height || r_frame_rate != _r_frame_rate
                   || pix_fmt != _pix_fmt || codec_name_audio != _codec_name_audio || sample_rate != _sample_rate || channels != _channels)
                {
                    // 1つでも違う値が混ざっている可能性があれば再エンコードを許可する
                    return true;
                }
            }

            // すべて同じであれば再エンコードはfalse
            return false;
        }

        /// <summary>
        /// パワポからインポートした一時動画ファイル（スライド画像＜jpeg＞、ナレーション音声＜mp3＞、時間＜秒 or 分:秒 or 時:分:秒＞、出力動画の幅と高さ）から動画を作成するメソッド
        /// </summary>
        /// <param name="jpegPath"></param>
        /// <param name="mp3Path"></param>
        /// <param name="outputMp4Path"></param>
        /// <param name="duration"></param>
        /// <param name="outputWidth"></param>
        /// <param name="outPutHeight"></param>
        /// <param name="framerate">出力動画のフレームレート</param>
        public static void ConvertFromPowerPoint(string jpegPath, string mp3Path, string outputMp4Path, string duration, int outputWidth, int outPutHeight, int framerate)
        {
            var arg = "";
            // Loops the JPEG as video for `duration`, passed through as text so ffmpeg time forms
            // such as 90 or 01:30 both work, at outputWidth x outPutHeight and the given frame
            // rate.
            if (mp3Path == null)
            {
                //音声がない場合
                arg = string.Format("-loop 1 -i \"{0}\" -s {3}x{4} -r {5} -t {1} \"{2}\"", jpegPath, duration.ToString(), outputMp4Path, outputWidth, outPutHeight, framerate);
            }
            else
            {
                // With audio the mp3 is a second input, which shifts the later format indexes up
                // by one.
                arg = string.Format("-loop 1 -i \"{0}\" -i \"{1}\" -s {4}x{5} -r {6} -t {2} \"{3}\"", jpegPath, mp3Path, duration.ToString(), outputMp4Path, outputWidth, outPutHeight, framerate);
            }
            try
            {
                FFMpeg.ExecuteProcess(FfmpegPath, arg);
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// 字幕付き動画を生成するメソッド
        /// </summary>
        /// <param name="input_movie"></param>
        /// <param name="input_sub"></param>
        /// <param name="subtitle_size"></param>
        /// <param name="vtt_align"></param>
        /// <param name="output_movie"></param>
        /// <exception cref="Exception"></exception>
        public static void CreateSubtitleEmbededMovie(string input_movie, string input_sub, double subtitle_size, string vtt_align, string output_movie)
        {
            // Scales a 16-point base: subtitle_size 1.5 gives 24, and 1.3 gives 20 after
            // truncation.
            var final_font_size = (int)(16.0 * subtitle_size);

            string aligning = "0";
            // Maps the name to a bottom-row ASS Alignment value: left 1, center 2, right 3. Any
            // other value, null included, becomes 0.
            switch (vtt_align)
            {
                case "right":
                    aligning = "3";
                    break;

                case "left":
                    aligning = "1";
                    break;

                case "center":
                    aligning = "2";
                    break;

                default:
                    aligning = "0";
                    break;
            }

            // Inside the subtitles filter the path uses forward slashes and the drive colon is
            // written as C\: so the filter parser does not read it as an option separator. The
            // commas in force_style are escaped for the same reason. Video is re-encoded with
            // libx264 because the subtitles are burnt into the frames, and audio is encoded as
            // AAC.
            var arg = string.Format("-i \"{0}\" -c:v libx264 -c:a aac -vf \"subtitles='{1}':force_style='FontName=Noto Serif CJK JP Light\\,Fontsize={2}\\,PrimaryColour=0x00FFFFFF\\,OutlineColour=0x40000000\\,Outline=3pt\\,Alignment={3}'\" \"{4}\"",
                input_movie, input_sub.Replace("\\", "/").Replace("C:", "C\\:"), final_font_size, aligning, output_movie);
            try
            {
                FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, arg);
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// 引数で指定された音声ファイルの時間を取得し小数点以下で返却する
        /// </summary>
        /// <param name="mp3Path">mp3ファイルの絶対パス</param>
        /// <returns>音声時間（小数点以下）</returns>
        /// <exception cref="Exception"></exception>
        public static string GetDuration(string mp3Path)
        {
            // Checks that ffprobe exists and logs its size before running it, so a missing
            // executable ends in a logged, explicit exception.
            try
            {

                // ffprobeファイルが存在しない場合

                if (!File.Exists(FFMpeg.FfprobePath)) 
                {
                    Global.Log.Info(FfprobePath + " does not exist.");
                    throw new Exception(FfprobePath + " does not exist.");
                }
                else {
                    Global.Log.Info(FfprobePath + " exists.");
                }
                var fileInfo = new FileInfo(FfprobePath);

                var fileSize = fileInfo.Length;
                // Bytes to mebibytes with one decimal: 78643200 bytes are logged as 75.0MB.
                var fileSizeMb = fileSize / 1024.0 / 1024.0;
                Global.Log.Info("Size of " + FfprobePath + ": " + fileSizeMb.ToString("F1") + "MB");


                // ffprobe prints a duration=... line. The regex takes the digits and dots after
                // the first '=' that is followed by one, so duration=12.345678 returns
                // "12.345678", and a failed match returns an empty string.
                var results = FFMpeg.ExecuteProcess(FFMpeg.FfprobePath, "\"" + mp3Path + "\" -hide_banner -show_entries format=duration");
                return Regex.Match(results, "=([0-9.]+)").Groups[1].Value; // 小数点以下を返却する
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// ffmpegを実行する関数
        /// </summary>
        /// <param name="textPath"></param>
        /// <param name="outputPath"></param>
        /// <exception cref="Exception"></exception>
        public static void Concat(string textPath, string outputPath)
        {
            // Joins the files named in a caller-written concat list by copying streams without
            // re-encoding, so the inputs must already share codecs and parameters (see
            // NeedReencode); -y overwrites outputPath.
            var ffmpegArguments = $"-y -f concat -safe 0 -i \"{textPath}\" -c copy \"{outputPath}\"";

            try
            {
                FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, ffmpegArguments);
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// ffmpegを実行して障害があがる場合にスローする
        /// </summary>
        /// <param name="textPath"></param>
        /// <param name="outputMp3Path"></param>
        /// <exception cref="Exception"></exception>
        public static void ConcatMP3(string textPath, string outputMp3Path)
        {
            // Runs the same stream-copy concat command as the two-path Concat.
            var ffmpegArguments = $"-y -f concat -safe 0 -i \"{textPath}\" -c copy \"{outputMp3Path}\"";

            try
            {
                FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, ffmpegArguments);
            }
            catch (Exception ex)
            {
                Global.Log.Error(ex);
                throw;
            }
        }


        /// <summary>
        /// 指定した長さの無音声ファイル(mp3)を実行環境に作成する
        /// </summary>
        /// <param name="absFilePath">作成するファイルの絶対パス</param>
        public static void MakeSilentMp3(string absFilePath, double duration, int channel = 1, int sampleRate = 24000)
        {
            // An existing file is deleted first because the command passes no -y.
            if(System.IO.File.Exists(absFilePath))
            {
                MyFile.Delete(absFilePath);
            }

  
            // aevalsrc=0 generates constant-zero samples. For 2.5 s, channel 1 and 24000 Hz the
            // source reads aevalsrc=0:s=24000:d=2.5:c=1.
            var ffmpegArguments = string.Format("-f lavfi -i aevalsrc=0:s={0}:d={1}:c={2} \"{3}\"", sampleRate, duration, channel, absFilePath);
            FFMpeg.ExecuteProcess(FFMpeg.FfmpegPath, ffmpegArguments);
        }
    }
}
