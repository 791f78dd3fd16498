using System;
using System.Security.Permissions;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Class that hold necessary data to calc pixeldelay for Phase modulation
	/// </summary>
	public class MTBRTScannerProperties : MarshalByRefObject, IMTBRTScannerProperties
	{

		/// <summary>
		/// Class default ctor
		/// </summary>
		public MTBRTScannerProperties ()
		{
			// Defaults used until a caller sets the properties. Nothing here checks their ranges
			// or units.
			PixelDelaySynthese = 2.5;
            PixelDelayReadback = 0.0;
            MaximumAmplitude = 0.95;
			MaximumVelocity = 2271;
			MaximumAcceleration = 48400000;
		}

        /// <summary>
        /// Property getter and setter.
        /// </summary>
        /// <value>The maximum acceleration.</value>
        public double MaximumAcceleration
        {
            get;
            set;
        }

        /// <summary>
        /// Property getter and setter.
        /// </summary>
        /// <value>The maximum amplitude.</value>
        public double MaximumAmplitude
        {
            get;
            set;
        }

        /// <summary>
        /// Property getter and setter.
        /// </summary>
        /// <value>The maximum velocity.</value>
        public double MaximumVelocity
        {
            get;
            set;
        }

        /// <summary>
        /// Property getter and setter.
        /// </summary>
        /// <value>The pixel delay readback.</value>
        public double PixelDelayReadback
        {
            get;
            set;
        }

        /// <summary>
        /// Property getter and setter.
        /// </summary>
        /// <value>The pixel delay synthese.</value>
        public double PixelDelaySynthese
        {
            get;
            set;
        }

		/// <summary>
		/// Object needs infinite lifetime, as it will be transmitted between applications via MBR
		/// </summary>
		/// <returns>Reference to this object</returns>
		/// <exception cref="System.Security.SecurityException">Immediate caller does not have infrastructure permission.  </exception>
		[SecurityPermission (SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
		public override object InitializeLifetimeService ()
		{
			// A null lease means the remoting object never expires, so clients in other
			// application domains keep a valid proxy for as long as the process runs.
			return (null);
		}
	}
}
