using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Change log: every edit is appended to a log file under AppContext.LocalUserDataPath, so undo, redo and
    /// unsaved edits outlive the program. The header holds the record end that matches the file as saved
    /// (with the size and time of that file) and the end of all records; records past the current point are
    /// the redo part. A record is: kind, position, length, the bytes inserted or removed, its own start.
    /// </summary>
    public partial class RawDataFile
    {
        private const string LOG_DIRECTORY = "ChangeLogs";
        private const long LOG_MAGIC = 0x31474F4C58455245;
        private const int LOG_HEADER_LENGTH = 40;
        private const int LOG_RECORD_OVERHEAD = 25;
        private const byte LOG_INSERT = 1;
        private const byte LOG_REMOVE = 2;

        private FileStream _log;
        // record end matching the saved file; -1 when the saved state is no longer reachable
        private long _logSaved;
        // end of the applied records
        private long _logCurrent;
        // end of all records
        private long _logEnd;

        #region Properties

        public bool IsLogFileAttached => _log != null;

        /// <summary>True if the log holds edits that are not in the saved file.</summary>
        public bool IsLogFileUseful => _log != null && _logEnd != _logSaved;

        public bool CanUndo => _log != null && _logCurrent > LOG_HEADER_LENGTH;

        public bool CanRedo => _log != null && _logCurrent < _logEnd;

        private bool IsLogAtSavedState => _log != null && _logCurrent == _logSaved;

        #endregion

        /// <summary>
        /// Attaches the change log of the file, reusing the log left from an earlier session when it still
        /// matches the file on disk; its unsaved edits are then the redo part.
        /// </summary>
        /// <param name="enable">Kept for the callers; the log is always attached</param>
        /// <param name="createEmptyLogFile">Start an empty log, dropping any earlier one</param>
        /// <returns>True if a log is attached</returns>
        public bool AttachLogFile(bool enable, bool createEmptyLogFile)
        {
            if (_log != null)
            {
                return true;
            }
            string path = GetLogFilePath(FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _log = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            bool reuse = false;
            if (!createEmptyLogFile && !Modified && _log.Length >= LOG_HEADER_LENGTH)
            {
                var reader = new BinaryReader(_log);
                _log.Position = 0;
                reuse = reader.ReadInt64() == LOG_MAGIC;
                _logSaved = reader.ReadInt64();
                _logEnd = reader.ReadInt64();
                GetFileStamp(out long size, out long time);
                reuse &= reader.ReadInt64() == size && reader.ReadInt64() == time &&
                    LOG_HEADER_LENGTH <= _logSaved && _logSaved <= _logEnd && _logEnd <= _log.Length;
            }
            if (!reuse)
            {
                _logSaved = _logEnd = LOG_HEADER_LENGTH;
            }
            _logCurrent = _logSaved;
            if (Modified)
            {
                // the unsaved text is not the saved state
                _logSaved = -1;
            }
            _log.SetLength(_logEnd);
            WriteLogHeader();
            return true;
        }

        /// <summary>
        /// Stops logging.
        /// </summary>
        /// <param name="truncate">Delete the log file; else it stays as it is for a later session</param>
        public void DetachLogFile(bool truncate)
        {
            if (_log != null)
            {
                WriteLogHeader();
                string path = _log.Name;
                _log.Dispose();
                _log = null;
                if (truncate)
                {
                    File.Delete(path);
                }
            }
        }

        public void FlushLogFile()
        {
            if (_log != null)
            {
                WriteLogHeader();
                _log.Flush(true);
            }
        }

        /// <summary>
        /// Takes back the last logged edit.
        /// </summary>
        public bool Undo()
        {
            if (!CanUndo)
            {
                return false;
            }
            _log.Position = _logCurrent - 8;
            long start = new BinaryReader(_log).ReadInt64();
            _logCurrent = start;
            ApplyLogRecord(start, true);
            return true;
        }

        /// <summary>
        /// Applies the next logged edit.
        /// </summary>
        public bool Redo()
        {
            if (!CanRedo)
            {
                return false;
            }
            long start = _logCurrent;
            _log.Position = start + 9;
            _logCurrent = start + LOG_RECORD_OVERHEAD + new BinaryReader(_log).ReadInt64();
            ApplyLogRecord(start, false);
            return true;
        }

        private void ApplyLogRecord(long start, bool undo)
        {
            _log.Position = start;
            var reader = new BinaryReader(_log);
            bool insert = reader.ReadByte() == LOG_INSERT;
            long position = reader.ReadInt64();
            long length = reader.ReadInt64();
            if (insert == undo)
            {
                RemovePieces(position, length, false);
                return;
            }
            var pieces = new List<Piece>();
            byte[] block = new byte[COPY_BLOCK_LENGTH];
            for (long done = 0; done < length;)
            {
                _log.Position = start + 17 + done;
                int n = _log.Read(block, 0, (int)Math.Min(block.Length, length - done));
                if (n <= 0)
                {
                    throw new EndOfStreamException("The change log is damaged.");
                }
                pieces.Add(AppendToStore(block, n));
                done += n;
            }
            InsertPieces(position, MergePieces(pieces), false);
        }

        private void LogEdit(bool insert, long position, List<Piece> pieces, long length)
        {
            if (_log == null)
            {
                return;
            }
            if (_logSaved > _logCurrent)
            {
                // the saved state was in the dropped redo part
                _logSaved = -1;
            }
            _log.Position = _logCurrent;
            var writer = new BinaryWriter(_log);
            writer.Write(insert ? LOG_INSERT : LOG_REMOVE);
            writer.Write(position);
            writer.Write(length);
            byte[] block = new byte[(int)Math.Min(COPY_BLOCK_LENGTH, length)];
            for (long done = 0; done < length;)
            {
                int n = ReadPieces(pieces, done, (int)Math.Min(block.Length, length - done), block, 0);
                _log.Position = _logCurrent + 17 + done;
                writer.Write(block, 0, n);
                done += n;
            }
            writer.Write(_logCurrent);
            _logCurrent = _logEnd = _log.Position;
            if (_log.Length > _logEnd)
            {
                _log.SetLength(_logEnd);
            }
        }

        private void MarkLogSaved()
        {
            if (_log != null)
            {
                _logSaved = _logCurrent;
                WriteLogHeader();
            }
        }

        /// <summary>
        /// Moves the log along with a file saved under a new name, or drops it.
        /// </summary>
        private void MoveLogFile(string newFilePath, bool keepLog)
        {
            if (_log == null)
            {
                return;
            }
            string path = _log.Name;
            DetachLogFile(!keepLog);
            if (keepLog)
            {
                string newPath = GetLogFilePath(newFilePath);
                File.Delete(newPath);
                File.Move(path, newPath);
                _log = new FileStream(newPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }
        }

        /// <param name="truncate">Drop the records past the saved state (all of them if it is lost)</param>
        private void CloseLogFile(bool truncate)
        {
            if (_log == null)
            {
                return;
            }
            if (truncate)
            {
                _logEnd = _logCurrent = Math.Max(_logSaved, LOG_HEADER_LENGTH);
                _log.SetLength(_logEnd);
            }
            DetachLogFile(_logEnd == LOG_HEADER_LENGTH);
        }

        private void WriteLogHeader()
        {
            GetFileStamp(out long size, out long time);
            _log.Position = 0;
            var writer = new BinaryWriter(_log);
            writer.Write(LOG_MAGIC);
            writer.Write(_logSaved);
            writer.Write(_logEnd);
            writer.Write(size);
            writer.Write(time);
        }

        private void GetFileStamp(out long size, out long time)
        {
            var info = new FileInfo(FilePath);
            size = info.Exists ? info.Length : 0;
            time = info.Exists ? info.LastWriteTimeUtc.Ticks : 0;
        }

        /// <summary>
        /// The log file of a file: its name plus a hash of its full path.
        /// </summary>
        private static string GetLogFilePath(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(filePath.ToLowerInvariant()));
                string name = Path.GetFileName(filePath) + "." + BitConverter.ToString(hash, 0, 8).Replace("-", "") + ".log";
                return Path.Combine(AppContext.LocalUserDataPath, LOG_DIRECTORY, name);
            }
        }
    }
}
