using System;
using System.IO;

namespace ZENLELIO.MTB.MicControl.Tests
{
    /// <summary>
    /// A calibration directory inside a fresh folder. The calibrations join directory and file
    /// with a backslash, so on this system their files land beside the directory: the folder
    /// holds both and is deleted as a whole.
    /// </summary>
    public sealed class TempDirectory : IDisposable
    {
        private readonly string m_Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mtb-tests-" + Guid.NewGuid().ToString("N"));

        public TempDirectory()
        {
            Directory.CreateDirectory(m_Root);
        }

        public string Path { get { return System.IO.Path.Combine(m_Root, "cal"); } }

        /// <summary>The file a calibration keeps for the component ID.</summary>
        public string FileOf(string id)
        {
            return Path + "\\" + id + ".xml";
        }

        public void Dispose()
        {
            Directory.Delete(m_Root, true);
        }
    }
}
