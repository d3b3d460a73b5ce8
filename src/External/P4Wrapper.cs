/*
 * Runs p4.exe commands one file at a time through ICmdExec, quoting the path and using the file's
 * own folder as working directory. Add, Delete, Edit, Revert and Integrate share the private Exec.
 * GetFileStatus instead reads fstat output and turns it into a FileStatus.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace BradaVia.P4Vs.External
{
    internal class P4Wrapper
    {
        private const string p4cmd = "p4.exe";
        private readonly ICmdExec exec;
        private readonly ILogger log;

        public P4Wrapper(ICmdExec exec, ILogger log)
        {
            this.exec = exec;
            this.log = log;
        }

        public int Add(string path)
        {
            var args = String.Format("add \"{0}\"", path);
            var wd = System.IO.Path.GetDirectoryName(path);
            return Exec(args, wd);
        }

        private int Exec(string args, string wd)
        {
            string err, result;

            var retval = exec.Exec(p4cmd, args, wd, out result, out err);

            // Any stderr text counts as failure and comes back as 1 after logging, even when p4
            // exits 0; otherwise p4's own exit code is returned.
            if (err.Length > 0)
            {
                log.Write((int)TraceLevel.Error, "Error: {0}", err);
                return 1;
            }

            return retval;
        }

        public int Delete(string path)
        {
            var args = String.Format("delete \"{0}\"", path);
            var wd = System.IO.Path.GetDirectoryName(path);
            return Exec(args, wd);
        }

        public int Edit(string path)
        {
            // A folder is never opened in p4, so Edit returns 0 without running anything.
            if (System.IO.Directory.Exists(path))
                return 0;

            var args = String.Format("edit \"{0}\"", path);
            var wd = System.IO.Path.GetDirectoryName(path);
            return Exec(args, wd);
        }

        public int Revert(string path, bool dontRefreshClient)
        {
            // The {1} slot is "-k" or empty, so a plain revert leaves two spaces, e.g. revert
            // "C:\w\a.cs".
            var args = String.Format("revert {1} \"{0}\"", path, dontRefreshClient? "-k" : "");
            var wd = System.IO.Path.GetDirectoryName(path);
            return Exec(args, wd);
        }

        public int Integrate(string oldpath, string newpath)
        {
            var args = String.Format("integrate \"{0}\" \"{1}\"", oldpath, newpath);
            var wd = System.IO.Path.GetDirectoryName(newpath);
            return Exec(args, wd);
        }

        public FileStatus GetFileStatus(string path)
        {
            FileStatus ret;

            string err, result;

            // Only a nonzero exit code gives Error here; with exit code 0, stderr is examined
            // below rather than treated as failure.
            bool res = ( exec.Exec( p4cmd , String.Format("fstat \"{0}\"" , path) , System.IO.Path.GetDirectoryName(path) , out result , out err) == 0 );
            if ( !res )
            {
                log.WriteLine((int)TraceLevel.Error, "Failed to fstat file {0}:", path);
                log.Write((int)TraceLevel.Error, "{0}", err);
                return FileStatus.Error;
            }

            // The checks run in this fixed order and the first action line found wins, so an
            // opened file never reaches the stderr tests; output containing "... action edit"
            // gives OpenedForEdit.
            res = result.Contains("... action add" );
            if ( res )
            {
                return FileStatus.OpenedForAdd;
            }
            res = result.Contains("... action edit" );
            if ( res )
            {
                return FileStatus.OpenedForEdit;
            }
            res = result.Contains("... action delete" );
            if ( res )
            {
                return FileStatus.OpenedForDelete;
            }
            res = result.Contains("... action branch" );
            if ( res )
            {
                return FileStatus.OpenedForBranch;
            }
            res = result.Contains("... action integrate");
            if ( res )
            {
                return FileStatus.OpenedForIntegrate;
            }

            // With no action line, "no such file" in stderr means NotInDepot and any other stderr
            // text means Error; empty stderr means the file is tracked but not opened.
            res = err.Contains( "no such file" );
            if ( res )
            {
                return FileStatus.NotInDepot;
            }

            res = err.Length > 0;
            if ( res )
            {
                return FileStatus.Error;
            }

            return FileStatus.InDepot;
        }
    }

    enum FileStatus
    {
        InDepot ,
        NotInDepot ,
        OpenedForAdd ,
        OpenedForEdit ,
        OpenedForDelete ,
        OpenedForBranch ,
        OpenedForIntegrate ,
        Error ,
    }
}
