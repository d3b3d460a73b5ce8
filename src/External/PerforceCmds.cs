/*
 * Turns editor file events such as add, save, rename and delete into sequences of p4 operations,
 * each chosen by first asking P4Wrapper for the file's FileStatus. The install check, temp-file
 * delete and p4win viewers call ICmdExec directly, while per-file p4 actions go through the
 * wrapper built on the same exec and log. Wrapper return codes are ignored, so each step in a
 * sequence runs whatever the earlier ones returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace BradaVia.P4Vs.External
{
    class PerforceCmds
    {
        private readonly ICmdExec exec;
        private readonly ILogger log;
        private readonly P4Wrapper wrapper;

        public PerforceCmds(ICmdExec exec, ILogger log)
        {
            this.exec = exec;
            this.log = log;
            this.wrapper = new P4Wrapper(exec, log);
        }

        public bool CheckInstallation()
        {
            // Any nonzero code from "p4 info" counts as not installed, including -1 when p4.exe
            // cannot be started.
            if (exec.Exec("p4.exe", "info" , "C:\\" ) != 0)
            {
                log.WriteLine((int)TraceLevel.Error, "Error executing p4.exe");
                return false;
            }

            return true;
        }

        public void AddFile(string filename)
        {
            if (filename == null || filename == "" || Directory.Exists(filename))
            {
                return;
            }

            var currstatus = wrapper.GetFileStatus(filename);
            // A file opened for delete is reverted with -k before the add runs.
            if (currstatus == FileStatus.OpenedForDelete)
            {
                wrapper.Revert(filename, true);
            }

            wrapper.Add(filename);
        }

        public void RenameFile(string oldpath, string newpath)
        {
            // The target's status is checked first: a pending add, delete or branch on newpath is
            // reverted with -k, and an edit, integrate or failed fstat stops the rename before
            // anything is copied.
            var status = wrapper.GetFileStatus(newpath);
            switch (status)
            {
                case FileStatus.OpenedForAdd:
                case FileStatus.OpenedForDelete:
                case FileStatus.OpenedForBranch:
                    wrapper.Revert(newpath, true);
                    break;

                case FileStatus.InDepot:
                case FileStatus.NotInDepot:
                    break;

                case FileStatus.OpenedForEdit:
                case FileStatus.OpenedForIntegrate:
                case FileStatus.Error:
                    log.WriteLine((int)TraceLevel.Error, "Error: target file {1} status is {0}" , status, newpath);
                    return;
            }

            // newpath's contents are backed up so the InDepot and OpenedForEdit branches can copy
            // them back after the p4 steps; if the backup fails, the rename stops here.
            var tempfile = Path.GetTempFileName();
            log.WriteLine((int)TraceLevel.Info , "{0}: saving local changes to temp file {1}" , oldpath , tempfile);
            try
            {
                File.Copy(newpath, tempfile, true);
            }
            catch (IOException e)
            {
                log.WriteLine((int)TraceLevel.Error, "Attempted to save file {0} as {1} for backup but got error {2}", newpath , tempfile , e);
                return;
            }

            // Cleared only when restoring the backup fails, which leaves the temp file on disk
            // with its path in the logged error.
            var savetempfile = true;
            status = wrapper.GetFileStatus(oldpath);
            switch (status)
            {
                // The file is tracked but not opened: integrate to newpath, delete the old name,
                // open newpath for edit, then restore the saved contents.
                case FileStatus.InDepot:
                    wrapper.Integrate(oldpath , newpath);
                    wrapper.Delete(oldpath);
                    wrapper.Edit(newpath);
                    File.Copy(tempfile , newpath, true);
                    break;

                case FileStatus.OpenedForAdd:
                    wrapper.Revert(oldpath , false);
                    wrapper.Add(newpath);
                    break;

                case FileStatus.OpenedForDelete:
                    wrapper.Add(newpath);
                    break;

                // oldpath's pending edit is reverted with -k before oldpath is opened for delete;
                // a failed restore is logged, not thrown.
                case FileStatus.OpenedForEdit:
                    wrapper.Integrate(oldpath, newpath);
                    wrapper.Edit(newpath);
                    wrapper.Revert(oldpath , true);
                    wrapper.Delete(oldpath);
                    try
                    {
                        File.Copy(tempfile, newpath, true);
                    }
                    catch (IOException e)
                    {
                        log.WriteLine((int)TraceLevel.Error,
                            "Failed to recreate copy on top of p4 when renaming {0} to {1} using tempfile {2}. Error {3}",
                            oldpath , newpath , tempfile , e);
                        savetempfile = false;
                    }
                    break;

                case FileStatus.NotInDepot:
                case FileStatus.Error:
                    wrapper.Add(newpath);
                    wrapper.Edit(newpath);
                    break;

                // Only logged; the temp file is still deleted afterwards.
                case FileStatus.OpenedForBranch:
                case FileStatus.OpenedForIntegrate:
                    log.WriteLine((int)TraceLevel.Error,
                         "Unable to rename file {0} in perforce because it is already opened for branch/integrate. You will need to resolve this manually.", oldpath);
                    break;
            }

            if ( savetempfile )
            {
                DeleteCmd(tempfile);
            }
        }

        /// <summary>
        /// cmd's del /F also removes read-only files, and the three-argument Exec sends its output
        /// to the log.
        /// </summary>
        private void DeleteCmd(string tempfile)
        {
            exec.Exec( "cmd.exe" , String.Format("/c del /F \"{0}\"" , tempfile) , Path.GetDirectoryName(tempfile));
        }

        public void CheckBeforeSave(string filename)
        {
            // Files not yet on disk are skipped.
            var fi = new FileInfo(filename);
            if (!fi.Exists)
            {
                return;
            }
            OpenForEdit(filename);
        }

        public void DeleteFile(string s)
        {
            // NotInDepot, OpenedForDelete and Error leave p4 untouched. A pending add is only
            // reverted; other pending actions are reverted without -k and then opened for delete.
            var status = wrapper.GetFileStatus(s);
            switch (status)
            {
                case FileStatus.InDepot:
                    wrapper.Delete(s);
                    break;

                case FileStatus.OpenedForAdd:
                    wrapper.Revert(s, false);
                    break;

                case FileStatus.OpenedForEdit:
                case FileStatus.OpenedForBranch:
                case FileStatus.OpenedForIntegrate:
                    wrapper.Revert(s, false);
                    wrapper.Delete(s);
                    break;
            }
        }

        /// <summary>
        /// Each viewer starts p4win detached through Start, with the file's folder as working
        /// directory; only the flag differs.
        /// </summary>
        public void DisplayDiff(string path)
        {
            exec.Start("p4win", string.Format("-D \"{0}\"", path), Path.GetDirectoryName(path));
        }

        public void DisplayHistory(string path)
        {
            exec.Start("p4win", string.Format("-H \"{0}\"", path), Path.GetDirectoryName(path));
        }

        public void DisplayBrowser(string path)
        {
            exec.Start("p4win", string.Format("-s \"{0}\"", path), Path.GetDirectoryName(path));
        }

        public void Revert(string path)
        {
            wrapper.Revert(path, false);
        }

        public void OpenForEdit(string filename)
        {
            // A pending delete is reverted with -k and then opened for edit, an untracked file is
            // added instead, and a pending add needs nothing. An already-edited file has any
            // read-only flag cleared before edit runs again; InDepot and Error go straight to
            // edit.
            var status = wrapper.GetFileStatus(filename);
            if (status == FileStatus.OpenedForDelete)
            {
                wrapper.Revert(filename, true);
            }
            else if (status == FileStatus.NotInDepot)
            {
                wrapper.Add(filename);
                return;
            }
            else if ( status == FileStatus.OpenedForAdd)
            {
                return;
            }
            else if ( status == FileStatus.OpenedForEdit )
            {
                var fileInfo = new FileInfo( filename );
                if ( fileInfo.Exists && fileInfo.IsReadOnly )
                    try
                    {
                        fileInfo.IsReadOnly = false;
                    }
                    catch (IOException e)
                    {
                        log.Write((int) TraceLevel.Error, "Error attempting to make file {0} writable:\n{1}", filename, e);
                    }

            }
            
            wrapper.Edit(filename);
        }


        /// <summary>
        /// Unlike CheckBeforeSave there is no existence check, so a missing file still reaches
        /// fstat.
        /// </summary>
        public void CheckAfterSave(string filename)
        {
            OpenForEdit(filename);
        }
    }
}
