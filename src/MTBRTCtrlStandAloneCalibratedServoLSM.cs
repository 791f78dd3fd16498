/*
 * Drives a servo LSM stand component whose positions can also be given in a calibrated unit,
 * besides the inherited linear scales. SetCalibrationDatas stores a calibration list and adds a
 * linear scale for its input unit. After that, every query or conversion in that unit goes through
 * the curve: GetInputFromOutput maps AD to unit and GetOutputFromInput maps unit to AD. Other
 * units keep using their linear scales. SetPositionCmd sends the target AD value as CAN command
 * 0x51 with a reserved process ID, and AnalyseMessage matches the replies, reports status,
 * position and error codes, and releases that ID.
 */
#region Using-Directives

using System;
using System.Collections;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Can29.Constants;
using ZENLELIO.MTB;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.CanApi;
using ZENLELIO.MTB.Stands;
using ZENLELIO.MTB.MicControl.Calibration;
using ZENLELIO.MTB.PluginServices;

#endregion // Using-Directives

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The calibration curve is optional; while none is set, every curve branch below is skipped
    /// and the inherited linear scales alone decide all values.
    /// </summary>
    public class MTBRTCtrlStandAloneCalibratedServoLSM : MTBRTCtrlStandAloneServoLSM, ISupportsCalibrationDirectory
    {
        /// <summary>
        /// Null until SetCalibrationDatas accepts a list with an input unit; every curve-based
        /// branch checks IsCalibrationDataAvailable before touching it.
        /// </summary>
        private MTBRTCalibrationListSimpleInOut m_CalibrationDatas;
        /// <summary>
        /// Smallest and largest calibration input, taken from the last and first list entries and
        /// swapped when needed so that the minimum never exceeds the maximum.
        /// </summary>
        private double maxInputValue;
        private double minInputValue;

        private bool IsCalibrationDataAvailable
        {
            get { return m_CalibrationDatas != null; }
        }
        
        /// <summary>
        /// Filled from the CalibrationDirectory child element in InitFromXML and stays null when
        /// the configuration has no such element.
        /// </summary>
        public string CalibrationDirectory
        {
            get;
            private set;
        }

        public MTBRTCtrlStandAloneCalibratedServoLSM(MTBCtrlDevice device)
            : base(device)
        {
            m_CalibrationDatas = null;
        }

        /// <summary>
        /// Hinzufügen bzw. Ersetzen der Skala mit der entsprechenden Einheit im Controllerobjekt
        /// </summary>
        /// <param name="unit">positions unit</param>
        /// <param name="minValue">min position value in unit</param>
        /// <param name="maxValue">max position value in unit</param>
        private void AddPositionScale(string unit, double minValue, double maxValue)
        {
            MTBScale newScale;

            // Searching by unit name makes a second call for the same unit replace that scale
            // instead of adding a second entry under the same key.
            for (int i = 0; i < GetPositionUnitCount(); i++)
            {
                if (GetPositionUnit(i) == unit)
                {
                    // if unit is already added, replace existing unit
                    this.m_PositionScales.RemoveAt(i);
                    break;
                }
            }

            newScale = new MTBScale(unit);
            // The new scale reuses the AD range of the scale at index 0, so the caller only
            // supplies the unit-side range; at least one scale must already exist when this runs.
            newScale.SetScale(m_PositionScales.GetByIndex(0).MinADValue, m_PositionScales.GetByIndex(0).MaxADValue, minValue, maxValue, false);
            m_PositionScales.Add(unit, newScale);
        }

        /// <summary>
        /// Accepts a list only when it is non-null and names an input unit; otherwise the current
        /// calibration state is left as it was.
        /// </summary>
        public void SetCalibrationDatas(MTBRTCalibrationListSimpleInOut CalibrationDatas)
        {
            // no calibration data at all.
            if (CalibrationDatas == null)
                return;
            // no Input Unit specified.
            if (CalibrationDatas.InputUnit == "")
                return;

            m_CalibrationDatas = CalibrationDatas;
            m_CalibrationDatas.RecalculateMinMax();

            // Example: first input 50.4 and last input 10.6 give max 10.6 and min 50.4, which the
            // swap below turns into min 10.6 and max 50.4; the added scale then spans the rounded
            // range 11 to 50.
            maxInputValue = this.m_CalibrationDatas.CalibrationDataList[this.m_CalibrationDatas.CalibrationDataList.Count - 1].Input;
            minInputValue = this.m_CalibrationDatas.CalibrationDataList[0].Input;

            // The order must be fixed before the range goes to AddPositionScale. That method
            // builds only a linear scale for the input unit, while exact values in this unit still
            // come from the curve in the methods below.
            if (this.maxInputValue < this.minInputValue)
            {
                double temp = this.maxInputValue;
                this.maxInputValue = minInputValue;
                minInputValue = temp;
            }

            // Only round value 
            AddPositionScale(this.m_CalibrationDatas.InputUnit, (int)Math.Round(this.minInputValue), (int)Math.Round(this.maxInputValue));
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            // The base configuration is read first; the calibration directory is an optional extra
            // element of the same node.
            base.InitFromXML(node, toCompare);

            XmlNode tmpNode = node["CalibrationDirectory"];
            if (null != tmpNode)
            {
                CalibrationDirectory = tmpNode.InnerText;
            }
        }

        // answers
        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr,
            short cmdSubNr, short PID, object message)
        {
            // Only replies are processed: the first payload byte must equal this component's stand
            // CAN ID, and the message must be an 8-bit command from the device's node with command
            // number 0x51. Everything else returns at once without changes.
            byte[] data = null;
            ushort err = 0;
            int pos;

            // A DBNull.Value message has no payload; data then stays null and the check below
            // drops it.
            if (message != DBNull.Value)
            {
                data = (byte[])message;
            }
            // wir brauchen auf jeden Fall die Nachricht ohne die Stativ-ID
            if ((data == null) || (data.Length == 0))
            {
                // eine Nachricht ohne Stativ-ID kann nicht von uns verarbeitet werden
                return;
            }

            if (data[0] != m_CanID)
            {
                return;
            }
            // wenn das nicht die Antwort ist
            if ((msgType != CZCom_MessageType.CZCom_MT_8COMMAND) || (sourceAddr != (short)((MTBCtrlCanPortDevice) m_Device).CanNodeAddress) || (cmdNr != 0x51))
            {
                // dann war das nicht unser Kommando
                return;
            }

            // Payload layout: byte 0 is the stand ID, bytes 1-2 hold a position or status, and in
            // the longer class 9 answers bytes 3-4 hold an error code.
            switch (cmdClass)
            {
                // LSM-Stand
                case 7:
                    switch (cmdSubNr)
                    {
                        // Status-Servo-Anfrage beantwortet
                        case 1:
                            {
                                // A status needs the ID byte plus two status bytes, hence at least
                                // three bytes.
                                if (data.Length >= 3)
                                {
                                    ushort status = MTBTool.ConvertCan29UShort(data, 1); // Status: 2 Bytes (Little Endian)

                                    ProcessServoStatus(status);
                                }
                            }
                            break;

                        // Reaktion auf SetProgress
                        case 2:
                            {
                                // Progress replies carry the current servo position in bytes 1-2,
                                // which goes straight to UpdatePosition.
                                int servoPosition = MTBTool.ConvertCan29UShort(data, 1);
                                // Ergebnis für allgemeine Positionsbehandlung auswerten
                                UpdatePosition(servoPosition);
                            }
                            break;
                    }
                    break;
                // LSM-Stativ spezifische Funktionen
                case 9:
                    switch (cmdSubNr)
                    {
                        // Position-Anfrage beantwortet bzw. SetProgress beendet
                        case 2:
                        // SetPositionCmd sends subnumber 18 while locked and 2 otherwise, so
                        // replies to both arrive here.
                        case 18:
                            // war die Anfrage erfolgreich?
                            if (data.Length >= 5) // Status : 2 Bytes (Little Endian)
                            {
                                // Status Code verarbeiten
                                err = MTBTool.ConvertCan29UShort(data, 3);
                                // A non-zero code is reported with the tag stored for this process
                                // ID, read before the ID is released at the end of this case. The
                                // position is still evaluated and passed to
                                // OnSetPositionCompletedRaw afterwards.
                                if (err != 0)
                                {
                                    // Fehler aufgetreten
                                    OnCan29Error(err, ((MTBCtrlCanPortDevice) m_Device).CanProcIDs.GetTag(PID));
                                }

                                pos = MTBTool.ConvertCan29UShort(data, 1);

                                // Ergebnis für allgemeine Positionsbehandlung auswerten
                                OnSetPositionCompletedRaw(pos);
                                 
                            }
                            else
                            {
                                // Ergebnis für allgemeine Positionsbehandlung auswerten
                                int readPosition = MTBTool.ConvertCan29UShort(data, 1);
                                // A short answer without an error code is handled as a plain
                                // position read, not as a completed move.
                                ProcessServoPosition(readPosition);
                            }
                            ((MTBCtrlCanPortDevice) m_Device).CanProcIDs.ReleaseID(PID);
                            break;

                        // Reaktion auf GetStatus
                        case 0:
                            // Status-Anfrage
                            // command succeeded?
                            if (data.Length >= 5) // Status : 2 Bytes (Little Endian)
                            {
                                // Status Code verarbeiten
                                err = MTBTool.ConvertCan29UShort(data, 3);
                                // On error the handler returns before anything is stored. A
                                // five-byte answer without error changes nothing, and only a short
                                // answer writes m_Position directly.
                                if (err != 0)
                                {
                                    // Fehler aufgetreten
                                    OnCan29Error(err, ((MTBCtrlCanPortDevice) m_Device).CanProcIDs.GetTag(PID));
                                    return;
                                }
                            }
                            else
                            {
                                m_Position = MTBTool.ConvertCan29UShort(data, 1);
                            }

                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the command was sent and DoSynchronous succeeded; every earlier
        /// exit returns false without sending anything.
        /// </summary>
        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            switch (m_Motorization)
            {
                case MTBMotorization.Manual:
                    // For manual stands nothing is sent: a new value becomes both current and
                    // settled position at once, yet false is still returned.
                    if (position == m_Position)
                    {
                        return false;
                    }
                    UpdatePosition(position);
                    UpdateSettled(position);
                    return false;
                // Internal motorization cannot be switched on here, so a set request fails with an
                // exception instead of a false result.
                case MTBMotorization.Internal:
                    // das geht nicht, wir können das LSM gar nicht einschalten
                    throw new MTBException(MTBResource.Instance.GetResString("errPositionSet"), MTBExceptionCode.MTBE_CAN_NOT_COMMUNICATE);
                case MTBMotorization.Motorized:
                    if (position == m_Position)
                    {
                        return false;
                    }
                    break;
            }
            // läuft gerade eine Bewegung?
            if (IsBusyState != BusyState.Free)
            {
                return false;
            }

            // check the parameter if in bounderies
            if ((position < m_MinPositionADValue) || (position > m_MaxPositionADValue))
            {
                return false;
            }

            // store target value
            this.m_TargetPosition = position;

            // Only positions inside the AD range from m_MinPositionADValue to m_MaxPositionADValue
            // reach this point, and only while not busy. The target is stored and announced before
            // any message is sent.
            this.OnTargetPositionChanged(position);

            // Reserves a process ID with the sync timeout and registers OnSetPositionCompleted as
            // its timeout callback, with this component's ID and the target as context. The ID
            // travels in the message so the reply can be matched and released in AnalyseMessage.
            short ackID = ((MTBCtrlCanPortDevice) m_Device).CanProcIDs.RequestID(m_SyncTimeout, new ProcessIDTimeoutFunc(OnSetPositionCompleted), m_ID, position);

            // wir setzen uns auf nicht empfangen, denn der 
            // Fahrvorgang hat noch nicht begonnen
            m_BaseCan29StandAloneComponent.StatusMotorMovingClearedEvent.Reset();

            // The payload is the stand CAN ID byte followed by the target cast to an unsigned
            // 16-bit value, the same layout that the replies carry back in bytes 1-2.
            byte[] buffer = MTBTool.ConvertCan29Data((byte)m_CanID, 
                (ushort)position
                );

            // Goes to the device's node with command number 0x51, the node and number that
            // AnalyseMessage requires of a reply; the subnumber depends on m_IsLocked.
            bool sendValue = ((MTBCtrlCanPortDevice) m_Device).CanPort.SendMessage(CZCom_MessageType.CZCom_MT_8COMMAND, (short)((MTBCtrlCanPortDevice) m_Device).CanNodeAddress,
                16, 25, 
                0x51, (short)((m_IsLocked) ? 18 : 2), 
                ackID, buffer);

            // war das Abschicken OK?
            if (!sendValue)
            {
                // oh, freie ID an den Pool zurück
                ((MTBCtrlCanPortDevice) m_Device).CanProcIDs.ReleaseID(ackID);
                // und ins eigene System zurück
                return false;
            }

            // Modus auswerten und entsprechend reagieren:
            if (!DoSynchronous(mode, timeout))
            {
                return false;
            }
            return true;
        }

        // position-properties
        public override double GetPosition(string unit)
        {
            // Requires the Readable or the Controllable flag. The AD position is read from the
            // device and converted through the curve when the unit is the calibrated input unit,
            // and through that unit's linear scale otherwise.
            if ((m_Accessibility & (ZENLELIO.MTB.Api.MTBAccess.Readable | ZENLELIO.MTB.Api.MTBAccess.Controllable)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.MTBE_NOT_SUPPORTED);
            }


            bool isValueSet = false;

            int position = ReadPosition();
            double scaledPositionValue = 0.0;

            if (IsCalibrationDataAvailable && m_CalibrationDatas.InputUnit == unit)
            {
                scaledPositionValue = this.m_CalibrationDatas.GetInputFromOutput(position);
                isValueSet = true;
            }

            if (!isValueSet)
            {
                scaledPositionValue = m_PositionScales[unit].GetScaledValue(position);
            }

            // Without monitoring, the value just read is also passed to UpdatePosition so the
            // stored position matches this read.
            if (!IsMonitoring)
            {
                UpdatePosition(position);
            }
            return scaledPositionValue;
        }

        public override double GetTargetPosition(string unit)
        {
            // Uses the same conversion as GetPosition on a fresh device read; without monitoring,
            // that read AD value is also stored as the target position.
            if ((m_Accessibility & (ZENLELIO.MTB.Api.MTBAccess.Readable | ZENLELIO.MTB.Api.MTBAccess.Controllable)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.MTBE_NOT_SUPPORTED);
            }

            bool isValueSet = false;

            int position = ReadPosition();
            double scaledPositionValue = 0.0;

            if (IsCalibrationDataAvailable && m_CalibrationDatas.InputUnit == unit)
            {
                scaledPositionValue = this.m_CalibrationDatas.GetInputFromOutput(position);
                isValueSet = true;
            }

            if (!isValueSet)
            {
                scaledPositionValue = m_PositionScales[unit].GetScaledValue(position);
            }

            if (!IsMonitoring)
            {
                m_TargetPosition = position;
            }
            return scaledPositionValue;
        }

        /// <summary>
        /// Ermittelt die möglichen Skalierungen für die übergebene AD-Position
        /// </summary>
        /// <param name="position">AD-Position</param>
        /// <returns></returns>
        public override Hashtable GetScaledPositions(int position)
        {
            // Keys are the position scale keys. The calibrated input unit gets the curve value,
            // computed once before the loop, and every other unit gets its linear scale value.
            Hashtable scales = new Hashtable();

            if (IsCalibrationDataAvailable)
            {
                double inputValue = this.m_CalibrationDatas.GetInputFromOutput(position);

                for (int i = 0; i < m_PositionScales.Count; i++)
                {
                    // ensure that for the input unit only the input value is used
                    if (m_PositionScales.GetByIndex(i).Unit == this.m_CalibrationDatas.InputUnit)
                    {
                        scales.Add(m_PositionScales.GetKey(i), inputValue);
                    }
                    else
                    {
                        double outputValue = m_PositionScales.GetByIndex(i).GetScaledValue(position);
                        scales.Add(m_PositionScales.GetKey(i), outputValue);

                    }
                }
                
            }
            else
            {
                for (int i = 0; i < m_PositionScales.Count; i++)
                {
                    double scaleValue = m_PositionScales.GetByIndex(i).GetScaledValue(position);
                    scales.Add(m_PositionScales.GetKey(i), scaleValue);
                }
            }
            return scales;
        }

        /// <summary>
        /// Berechnet den AD-Wert für die übergebene Position
        /// </summary>
        /// <param name="position">Position.</param>
        /// <param name="unit">Einheit, in der position angegeben ist.</param>
        /// <param name="mode">Setz-Modus.</param>
        /// <returns>AD-Wert</returns>
        public override int GetPositionADValue(double position, string unit, MTBCmdSetModes mode)
        {
            double localPosition = position;

            // A relative request becomes an absolute position here only when the device cannot
            // move relatively itself; otherwise the value passes through unchanged.
            if (!m_HasRelativePositioning && ((mode & MTBCmdSetModes.DoSetRelative) != 0))
            {
                // relative Positionierung

                // bestimmen der tatsächlichen Position
                if (m_TargetPosition != Int32.MinValue)
                {
                    // A pending target is the base when one exists, and Int32.MinValue means none.
                    // Example: a target scaled to 20 in the unit plus a position of 5 gives 25,
                    // which becomes 22 if the unit's maximum is 22.
                    localPosition = (double)GetScaledPositions(m_TargetPosition)[unit] + position;
                }
                else
                {
                    int positionValue;

                    // With monitoring, the cached position is used; without it, the device is
                    // read.
                    if (IsMonitoring)
                    {
                        positionValue = m_Position;
                    }
                    else
                    {
                        positionValue = ReadPosition();
                    }
                    localPosition = (double)GetScaledPositions(positionValue)[unit] + position;
                }

                // Checken, ob Achse in Grenzen bleibt
                double maxPosition, minPosition;
                maxPosition = GetMaxPosition(unit);
                minPosition = GetMinPosition(unit);
                if (localPosition > maxPosition)
                {
                    localPosition = maxPosition;
                }
                else if (localPosition < minPosition)
                {
                    localPosition = minPosition;
                }
            }

            // For the calibrated unit the AD value is derived from the resolved and clamped
            // position through the calibration curve.
            if (IsCalibrationDataAvailable && unit == m_CalibrationDatas.InputUnit)
            {
                // Rounded to the nearest AD value; for example, a curve output of 511.6 gives 512.
                return (int)Math.Round(this.m_CalibrationDatas.GetOutputFromInput(localPosition));
            }
            else
            {
                return m_PositionScales[unit].GetADValue(localPosition);
            }

        }


        /// <summary>
        /// ueberprueft, ob Einheiten & Skalen connu sind und gibt den
        /// Faktor zur Umrechnung der Werte zurueck
        /// </summary>
        public override bool ConvertPositionUnit(string inputUnit, double inputValue, string outputUnit, out double outputValue)
        {
            // Callers get 1.0 whenever false is returned because a unit has no scale.
            outputValue = 1.0;

            if (!m_PositionScales.GetKeyList().Contains(inputUnit))
            {
                return false;
            }

            if (!m_PositionScales.GetKeyList().Contains(outputUnit))
            {
                return false;
            }


            // Branch order matters: equal units pass through, then the curve is used if either
            // side is the calibrated input unit, then the Steps case applies, and last a plain
            // scale-to-scale conversion.
            if (inputUnit == outputUnit)
            {
                outputValue = inputValue;
            }
            else if (IsCalibrationDataAvailable && inputUnit == this.m_CalibrationDatas.InputUnit)
            {
                // From the calibrated unit, the curve gives an AD value, which is rounded before
                // the output scale converts it.
                double outputValueY = this.m_CalibrationDatas.GetOutputFromInput(inputValue);
                outputValue = this.m_PositionScales[outputUnit].GetScaledValue((int)Math.Round(outputValueY));
            }
            else if (IsCalibrationDataAvailable && outputUnit == this.m_CalibrationDatas.InputUnit)
            {
                // Into the calibrated unit, the input scale gives an AD value, which the curve
                // maps back to the calibrated input without rounding.
                double inputValueX = this.m_PositionScales[inputUnit].GetADValue(inputValue);
                outputValue = this.m_CalibrationDatas.GetInputFromOutput(inputValueX);
            }
            // Sonderfall Schritte
            else if (outputUnit == "Steps")
            {
                // For Steps the result is the AD value itself, after the input is clamped to the
                // input scale's scaled range; the unit key must be exactly Steps.
                double scaledInputValue = inputValue;
                // ggf. Wert auf gültigen Wertebereich beschränken
                if (scaledInputValue < this.m_PositionScales[inputUnit].MinScaledValue)
                {
                    scaledInputValue = this.m_PositionScales[inputUnit].MinScaledValue;
                }
                else if (scaledInputValue > this.m_PositionScales[inputUnit].MaxScaledValue)
                {
                    scaledInputValue = this.m_PositionScales[inputUnit].MaxScaledValue;
                }
                outputValue = this.m_PositionScales[inputUnit].GetADValue(scaledInputValue);
            }
            else
            {
                // In the general case the value is converted to AD, clamped to the input scale's
                // AD range, rounded, and scaled into the output unit. Example: 1023.6 above a
                // maximum of 1000 becomes 1000, while 998.6 rounds to 999.
                double inputADValue = this.m_PositionScales[inputUnit].GetADValue(inputValue);
                // ggf. Wert auf gültigen Wertebereich beschränken
                if (inputADValue < this.m_PositionScales[inputUnit].MinADValue)
                {
                    inputADValue = this.m_PositionScales[inputUnit].MinADValue;
                }
                else if (inputADValue > this.m_PositionScales[inputUnit].MaxADValue)
                {
                    inputADValue = this.m_PositionScales[inputUnit].MaxADValue;
                }

                outputValue = this.m_PositionScales[outputUnit].GetScaledValue((int)Math.Round(inputADValue));
            }

            return true;
        }
    }
}
