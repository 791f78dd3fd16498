using System;

using System.Xml;
using System.Globalization;

using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using System.Linq;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Controlobject for AiryScanPinholeAxis
	/// </summary>
	public class MTBRTCtrlPinholeAxisAiryScan : MTBRTCtrlPinholeAxis, IMTBRTPinholeAxisAiryScan
	{
		#region private Fields

		/// <summary>
		/// These defaults are used when the Displacement XML node or one of its children is
		/// missing, or when a value fails to parse.
		/// </summary>
		private double m_RefractionIndex;
		private double m_PlateThicknesMicroMeter;
		private double m_AnglePerSteps;
		private double[] m_DisplacementLut;

		#endregion private Fields

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="device">Reference to the MTBapiobject which represents the according device.</param>
		public MTBRTCtrlPinholeAxisAiryScan (MTBCtrlDevice device) :
			base(device)
		{
			m_RefractionIndex = 1.0;
			m_PlateThicknesMicroMeter = 4500.0;
			m_AnglePerSteps = 0.05;
		}

		/// <summary>
		/// Initializes the object with a whole branch of a xml document.
		/// Normaly a ctrl object will be initialized with a device object this way.
		/// This function is called internally after the device has been physically found.
		/// </summary>
		/// <param name="node">Xml node which contains the initializetion data.</param>
		/// <param name="toCompare">The ident from the first caller to compare</param>
		public override void InitFromXML (XmlNode node, MTBCtrlIdent toCompare)
		{
			base.InitFromXML (node, toCompare);
			XmlNode nodeSensor = node["Displacement"];
			if (nodeSensor != null)
			{
				if (nodeSensor["RefractionIndex"] != null)
				{
					if (!Double.TryParse (nodeSensor["RefractionIndex"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out m_RefractionIndex)) m_RefractionIndex = 1.0;
				}
				if (nodeSensor["PlateThicknesMicroMeter"] != null)
				{
					if (!Double.TryParse (nodeSensor["PlateThicknesMicroMeter"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out m_PlateThicknesMicroMeter)) m_PlateThicknesMicroMeter = 4500.0;
				}
				if (nodeSensor["AnglePerSteps"] != null)
				{
					if (!Double.TryParse (nodeSensor["AnglePerSteps"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out m_AnglePerSteps)) m_AnglePerSteps = 0.05;
				}
			}
		}

		/// <summary>
		/// Called before this Object becomes controllable
		/// Call the base first
		/// In case of a config change all settings have to be done
		/// If not the device registry values will be used
		/// </summary>
		/// <returns>true if done</returns>
		public override bool FinishInitialization ()
		{
			if (!base.FinishInitialization ())
			{
				return false;
			}
			// The LUT depends on the step range known only after base initialization.
			// DisplacementToSteps would fail on a null table if this step were skipped.
			InitDisplacementLut ();
			return true;
		}

		#region IMTBRTPinholeAxisAiryScan

		/// <summary>
		/// Gets the current displacement of the pinhole axis
		/// </summary>
		/// <returns></returns>
		public double GetDisplacement ()
		{
			//get current position in steps
			double currPosInSteps = GetPosition ("Steps");
			//get minimum and maximum steps
			double minSteps = GetMinPosition ("Steps");
			double maxSteps = GetMaxPosition ("Steps");
			//zero position of offset is created in the centre between maximum and minimum
			double zeroPosition = (maxSteps + minSteps)/2;
			//get the position relative to the centre in steps
			double currPosRelToZeroPosition = m_AnglePerSteps * (currPosInSteps - zeroPosition);
			//get the current displacement
			return AngleToDisplacement (currPosRelToZeroPosition);
		}

		/// <summary>
		/// Sets the pinhole axis movement to a position determined by a displacement
		/// </summary>
		/// <param name="displacement">the desired displacement, 1.0 means y = 1</param>
		/// <param name="mode">set mode</param>
		/// <returns>true if desired displacement is found</returns>
		public bool SetDisplacement (double displacement, MTBCmdSetModes mode)
		{
			//calculate the desired displaced point in steps
			double stepsOfRequestedDisplacement = DisplacementToSteps (displacement);

			//get minimum and maximum steps
			double minSteps = GetMinPosition ("Steps");
			double maxSteps = GetMaxPosition ("Steps");

			//offset shift desired displaced point to the minimum position
			stepsOfRequestedDisplacement += minSteps;

			// The LUT index is 0-based, so minSteps is added to turn it into an absolute step. For
			// example, index 40 with minSteps 10 gives step 50.
			if (stepsOfRequestedDisplacement < minSteps)
			{
				stepsOfRequestedDisplacement = minSteps;
			}
			else if (stepsOfRequestedDisplacement > maxSteps)
			{
				stepsOfRequestedDisplacement = maxSteps;
			}

			return SetPosition (stepsOfRequestedDisplacement, "Steps", mode);
		}

		#endregion IMTBRTPinholeAxisAiryScan

		#region private helper

		/// <summary>
		/// calculates the displacement for a given angle
		/// </summary>
		/// <param name="angle"></param>
		/// <returns>the calculated displacement</returns>
		private double AngleToDisplacement (double angle)
		{
			// Lateral shift of a ray through a tilted plane-parallel plate: d = t·sinθ·(1 −
			// cosθ/√(n² − sin²θ)). With n = 1.0 the bracket is 0, so every displacement is 0.
			double sinOfAngle = Math.Sin (angle / 180.0 * Math.PI);
			double cosOfAngle = Math.Cos (angle / 180.0 * Math.PI);

			return m_PlateThicknesMicroMeter * sinOfAngle *
					(1.0 - cosOfAngle / Math.Sqrt (m_RefractionIndex * m_RefractionIndex - sinOfAngle * sinOfAngle));
		}

		/// <summary>
		/// calculates the steps for a given displacement, using a lut
		/// </summary>
		/// <param name="displacement">the desired displacement</param>
		/// <returns>steps of the desired displacement</returns>
		private int DisplacementToSteps (double displacement)
		{
			//loop through displacement lut
			int stepsIndex = 0;
			// This is a linear search for the first entry not below the target. It assumes the
			// table rises with the index. A target beyond the last entry stops at the last index.
			while (m_DisplacementLut [stepsIndex] < displacement)
			{
				stepsIndex++;
				if (stepsIndex >= m_DisplacementLut.Length)
				{
					stepsIndex--;
					break;
				}
			}

			//make sure, that the value with the least difference is found
			if (stepsIndex > 0)
			{
				// On a tie, the found entry is kept.
				double diffUpper = Math.Abs (m_DisplacementLut [stepsIndex] - displacement);
				double diffLower = Math.Abs (m_DisplacementLut [stepsIndex - 1] - displacement);
				if (diffUpper > diffLower)
				{
					stepsIndex--;
				}
			}

			//return the step
			return stepsIndex;
		}

		/// <summary>
		/// Calculates the Displacement Lookup table
		/// </summary>
		private void InitDisplacementLut ()
		{
			//get minimum and maximum steps
			double minSteps = GetMinPosition ("Steps");
			double maxSteps = GetMaxPosition ("Steps");

			//zero position of offset is created in the centre between maximum and minimum
			double zeroPosition = (maxSteps + minSteps)/2;

			//calculate the lut
			m_DisplacementLut = new double[(int) (maxSteps - minSteps + 1)];
			for (int steps = 0; steps < m_DisplacementLut.Length; steps++)
			{
				double angle = m_AnglePerSteps * (steps + minSteps - zeroPosition);
				double displacement = AngleToDisplacement (angle);

				m_DisplacementLut [steps] = displacement;
			}
		}

		#endregion private helper
	}
}
