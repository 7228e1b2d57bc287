using System;
using System.Linq;

namespace CoreLib
{
    /// <summary>
    /// Values are set only by the constructors, so an instance never changes after it is built.
    /// </summary>
    public class PartitionCollection
    {
        string platform_;
        DateTime buildDate_;
        Version version_;

        /// <summary>
        /// Initializes the version object with the specified parameters.
        /// </summary>
        /// <param name="platform">Platform name.</param>
        /// <param name="version">Major.Minor version number (i.e. "1.3").</param>
        /// <param name="buildDate">Build date.</param>
        public PartitionCollection(string platform, string version, DateTime buildDate)
        {
            this.Platform = platform;
            // Text that is no version (the product's own version text is a hidden string)
            // gives the version the engine's assembly carries.
            Version v;
            if (!Version.TryParse(version, out v))
            {
                v = typeof(PartitionCollection).Assembly.GetName().Version;
            }
            this.Version = new Version(v.Major, v.Minor, v.Revision > 0 ? v.Revision : 0,
                v.Build > 0 ? v.Build : 0);
            this.BuildDate = buildDate;
        }

        /// <summary>
        /// Initializes the version object with the specified properties.
        /// </summary>
        /// <param name="platform">Platform name.</param>
        /// <param name="major">Major version number.</param>
        /// <param name="minor">Minor version number.</param>
        /// <param name="feature">Feature release number.</param>
        /// <param name="build">Service release or build number.</param>
        /// <param name="buildDate">Build date.</param>
        public PartitionCollection(string platform, string major, string minor, 
            string feature, string build, DateTime buildDate) 
            : this(platform, Int32.Parse(major), Int32.Parse(minor), 
            Int32.Parse(feature), Int32.Parse(build), buildDate)
        { }

        /// <summary>
        /// Initializes the version object with the specified properties.
        /// </summary>
        /// <param name="platform">Platform name.</param>
        /// <param name="major">Major version number.</param>
        /// <param name="minor">Minor version number.</param>
        /// <param name="feature">Feature number (typically Service Pack number or Revision number).</param>
        /// <param name="build">Service release or build number.</param>
        /// <param name="buildDate">Build date.</param>
        public PartitionCollection(string platform, int major, int minor,
            int feature, int build, DateTime buildDate)
        {
            this.Platform = platform;
            // feature goes into Revision and build into Build, so (1, 3, 5, 7) gives Major 1,
            // Minor 3, Build 7 and Revision 5.
            this.Version = new Version(major, minor, build, feature);
            this.BuildDate = buildDate;
        }

        /// <summary>
        /// Platform name.
        /// </summary>
        public string Platform
        {
            get { return platform_; }
            private set { platform_ = value; }
        }

        /// <summary>
        /// Build date.
        /// </summary>
        public DateTime BuildDate
        {
            get { return buildDate_; }
            private set { buildDate_ = value; }
        }

        /// <summary>
        /// Version number of build.
        /// </summary>
        public Version Version
        {
            get { return version_; }
            private set { version_ = value; }
        }

        /// <summary>
        /// Returns version string formatted using X.Y.Z major and minor version format that is 
        /// always used in app updates and service pack number updates.
        /// </summary>
        public string MajorMinor
        {
            get
            {
                // Joins Major, Minor and Revision, so version 1.3 with feature 5 gives "1.3.5".
                return String.Join(".", new int[] { Version.Major, Version.Minor, Version.Revision });
            }
        }

        /// <summary>
        /// Build number string.
        /// </summary>
        public string Build
        {
            get
            {
                return Version.Build.ToString();
            }
        }

        /// <summary>
        /// Returns fully formatted version string.
        /// </summary>
        public string FullMajorMinorBuildVersion
        {
            get
            {
                return String.Join(".", new int[] { Version.Major, Version.Minor, Version.Revision, Version.Build });
            }
        }

        /// <summary>
        /// The version as sent to the servers (DriveTree sends Version.ToString() under the same
        /// field).
        /// </summary>
        public string QuoteForm => Version.ToString();

        /// <summary>
        /// Returns a string representation of the version object.
        /// </summary>
        /// <returns>A user-friendly string representation of the version object.</returns>
        public override string ToString()
        {
            return Platform + " v" + FullMajorMinorBuildVersion;
        }
    }
}
