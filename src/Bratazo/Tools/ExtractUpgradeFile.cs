/*
 * Unpacks the chosen upgrade package into the upload directory, so that the upload step can send
 * every file found there. The zip is opened with System.IO.Packaging as a package container, and
 * each part is written out as a flat file named after the part. Any exception logs two lines and
 * returns false, which stops the sequence.
 */
using System;
using System.IO;
using System.IO.Packaging;

namespace Bratazo.Tools
{
    class ExtractUpgradeFile : SequenceItem
    {
        IExtractUpgradeFileContext context;

        public ExtractUpgradeFile(IExtractUpgradeFileContext context)
        {
            action = "extract upgrade file";
            error = "failed to extract upgrade file";
            this.context = context;
        }

        public override bool Execute()
        {
            bool ok = false;
            DirectoryInfo di;
            Package pkg = null;
            FileStream fs = null;

            Byte[] buffer = new Byte[4096];

            try
            {
                // make sure the upload directory exists
                di = new DirectoryInfo(context.UploadPath);
                // The folder is created if it is missing. The files already in it are deleted
                // next, so the upload step sends only this package's files. Subfolders are left as
                // they are.
                if (!di.Exists) di.Create();

                // delete everything in upload directory just to be sure...
                foreach (FileInfo fi in di.GetFiles())
                    fi.Delete();

                // extract the upgrade file
                pkg = Package.Open(context.UpgradeFile, FileMode.Open, FileAccess.Read);
                foreach (PackagePart part in pkg.GetParts())
                {
                    Stream stream;
                    Int32 count;

                    // Part URIs start with '/', which Substring(1) drops. For example, part
                    // "/fw.bin" becomes UploadPath\fw.bin.
                    String outputFileName = context.UploadPath + "\\" + 
                                            part.Uri.OriginalString.Substring(1);

                    fs = File.Open(outputFileName, FileMode.Create);
                    stream = part.GetStream();

                    // Copies the part in 4096-byte chunks. Only the count bytes that Read returned
                    // are written, so a short last chunk is copied exactly.
                    while ((count = stream.Read(buffer, 0, 4096)) > 0)
                        fs.Write(buffer, 0, count);

                    fs.Close();
                    stream.Close();
                }
                pkg.Close();
                ok = true;
                // time is set only on success, so a failed extraction adds nothing to the
                // progress.
                time = EstimatedTime();
            }
            catch (Exception ex)
            {
                context.Log("ExtractUpgradeFile failed");
                context.Log(ex.Message);
            }
            finally
            {
                // a failed copy leaves the output file and the package open; close both
                if (fs != null) fs.Close();
                if (pkg != null) pkg.Close();
            }
            return ok;
        }
    }
}
