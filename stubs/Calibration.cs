// Stand-in for the calibration data model of the maker's MTB API: a small working replacement.
// A set of calibrations is stored to and loaded from an XML file, and the in/out lists
// interpolate linearly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Interop.RTWrapperLib;

namespace ZENLELIO.MTB.Api
{
    /// <summary>All calibrations of one file, one per serial number.</summary>
    public class MTBRTCalibrationAvailable
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(MTBRTCalibrationAvailable));

        public List<MTBRTCalibration> AvailableCalibrations { get; } = new List<MTBRTCalibration>();

        /// <summary>Replaces the calibrations with the file's; false when it is missing or unreadable.</summary>
        public bool LoadFromFile(string path)
        {
            try
            {
                MTBRTCalibrationAvailable loaded;
                using (FileStream stream = File.OpenRead(path))
                    loaded = (MTBRTCalibrationAvailable)Serializer.Deserialize(stream);
                AvailableCalibrations.Clear();
                AvailableCalibrations.AddRange(loaded.AvailableCalibrations);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool StoreToFile(string path)
        {
            try
            {
                using (FileStream stream = File.Create(path))
                    Serializer.Serialize(stream, this);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    [XmlInclude(typeof(MTBRTCalibrationListSimpleInOut))]
    [XmlInclude(typeof(MTBRTCalibrationListUniqueData))]
    [XmlInclude(typeof(MTBRTCalibrationListScannerSyntheseData))]
    [XmlInclude(typeof(MTBRTCalibrationListScannerReadbackData))]
    [XmlInclude(typeof(MTBRTCalibrationListScannerFrequencyResponseData))]
    [XmlInclude(typeof(MTBRTCalibrationListScannerCalibration))]
    [XmlInclude(typeof(MTBRTCalibrationListReadbackCalibration))]
    [XmlInclude(typeof(MTBRTCalibrationListFrequencyResponse))]
    public class MTBRTCalibration
    {
        public string SerialNumber { get; set; }
        public MTBRTCalibrationInformation CalibrationInformation { get; set; }
        public object[] CalibrationList { get; set; }
    }

    public class MTBRTCalibrationInformation
    {
        public string StructureVersion { get; set; }
        public DateTime Time { get; set; }
        public string ToolName { get; set; }
        public string User { get; set; }
    }

    public class MTBRTCalibrationListSimpleInOutValue
    {
        public MTBRTCalibrationListSimpleInOutValue() { }

        public MTBRTCalibrationListSimpleInOutValue(double input, double output)
        {
            Input = input;
            Output = output;
        }

        public double Input { get; set; }
        public double Output { get; set; }
    }

    /// <summary>A curve of input/output points.</summary>
    public class MTBRTCalibrationListSimpleInOut
    {
        public string Id { get; set; }
        public string InputUnit { get; set; }
        public enumCalibrationIterpolationMode Interpolation { get; set; }
        public List<MTBRTCalibrationListSimpleInOutValue> CalibrationDataList { get; set; } = new List<MTBRTCalibrationListSimpleInOutValue>();

        [XmlIgnore] public double MinInput { get; private set; }
        [XmlIgnore] public double MaxInput { get; private set; }
        [XmlIgnore] public double MinOutput { get; private set; }
        [XmlIgnore] public double MaxOutput { get; private set; }

        public void RecalculateMinMax()
        {
            bool any = CalibrationDataList.Count > 0;
            MinInput = any ? CalibrationDataList.Min(v => v.Input) : 0;
            MaxInput = any ? CalibrationDataList.Max(v => v.Input) : 0;
            MinOutput = any ? CalibrationDataList.Min(v => v.Output) : 0;
            MaxOutput = any ? CalibrationDataList.Max(v => v.Output) : 0;
        }

        public double GetOutputFromInput(double input)
        {
            return Interpolate(input, v => v.Input, v => v.Output);
        }

        public double GetInputFromOutput(double output)
        {
            return Interpolate(output, v => v.Output, v => v.Input);
        }

        /// <summary>
        /// Linear between the two points around x, the end value beyond the points, and x itself
        /// for an empty list.
        /// </summary>
        private double Interpolate(double x, Func<MTBRTCalibrationListSimpleInOutValue, double> from, Func<MTBRTCalibrationListSimpleInOutValue, double> to)
        {
            if (CalibrationDataList.Count == 0) return x;
            List<MTBRTCalibrationListSimpleInOutValue> points = CalibrationDataList.OrderBy(from).ToList();
            if (x <= from(points[0])) return to(points[0]);
            for (int i = 1; i < points.Count; i++)
            {
                if (x <= from(points[i]))
                    return to(points[i - 1]) + (x - from(points[i - 1])) * (to(points[i]) - to(points[i - 1])) / (from(points[i]) - from(points[i - 1]));
            }
            return to(points[points.Count - 1]);
        }
    }

    public class MTBRTCalibrationUniqueDataValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A list of key/value pairs.</summary>
    public class MTBRTCalibrationListUniqueData
    {
        public List<MTBRTCalibrationUniqueDataValue> CalibrationUniqueDataValues { get; set; } = new List<MTBRTCalibrationUniqueDataValue>();

        public bool HasKey(string key)
        {
            return CalibrationUniqueDataValues.Any(v => v.Key == key);
        }

        public bool GetValue(string key, out string value)
        {
            MTBRTCalibrationUniqueDataValue found = CalibrationUniqueDataValues.FirstOrDefault(v => v.Key == key);
            value = found == null ? null : found.Value;
            return found != null;
        }

        /// <summary>Sets the value of the key, or adds the key when it is missing.</summary>
        public void SetValue(string key, string value)
        {
            MTBRTCalibrationUniqueDataValue found = CalibrationUniqueDataValues.FirstOrDefault(v => v.Key == key);
            if (found == null)
                CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = key, Value = value });
            else
                found.Value = value;
        }

        public void RemoveValue(string key)
        {
            CalibrationUniqueDataValues.RemoveAll(v => v.Key == key);
        }
    }

    public class MTBRTCalibrationAreaOfOperationPoint
    {
        private MTBRTCalibrationAreaOfOperationPoint() { }

        public MTBRTCalibrationAreaOfOperationPoint(double normPhase, double normAmplitude)
        {
            NormPhase = normPhase;
            NormAmplitude = normAmplitude;
        }

        public double NormPhase { get; set; }
        public double NormAmplitude { get; set; }
    }

    public class MTBRTCalibrationAreaOfOperation
    {
        public List<MTBRTCalibrationAreaOfOperationPoint> AreaOfOperation { get; set; } = new List<MTBRTCalibrationAreaOfOperationPoint>();
    }

    /// <summary>Fourier coefficient of a scanner waveform.</summary>
    public class MTBRTCalibrationListFrequencyCalibrationValue
    {
        public int Order { get; set; }
        public double Amplitude { get; set; }
    }

    public class MTBRTCalibrationListFrequencyCalibration
    {
        public double Frequency { get; set; }
        public double NominalCenterPosition { get; set; }
        public double NominalFieldWidth { get; set; }
        public List<MTBRTCalibrationAreaOfOperation> AreasOfOperation { get; set; } = new List<MTBRTCalibrationAreaOfOperation>();
        public List<MTBRTCalibrationListFrequencyCalibrationValue> CalibrationData { get; set; } = new List<MTBRTCalibrationListFrequencyCalibrationValue>();
    }

    public class MTBRTCalibrationListScannerCalibration
    {
        public int Waveform { get; set; }
        public List<MTBRTCalibrationListFrequencyCalibration> ScannerData { get; set; } = new List<MTBRTCalibrationListFrequencyCalibration>();
    }

    public class MTBRTCalibrationListReadbackCalibration
    {
        public int Waveform { get; set; }
        public List<MTBRTCalibrationListFrequencyCalibration> ReadbackData { get; set; } = new List<MTBRTCalibrationListFrequencyCalibration>();
    }

    public class MTBRTCalibrationListFrequencyResponse
    {
        public enumFrequencyReponseType FrequencyResponseType { get; set; }
        public List<double> FrequencyResponseData { get; set; } = new List<double>();
    }

    public class MTBRTCalibrationListScannerSyntheseData
    {
        public List<MTBRTCalibrationListScannerCalibration> ScannerSyntheseData { get; set; } = new List<MTBRTCalibrationListScannerCalibration>();
    }

    public class MTBRTCalibrationListScannerReadbackData
    {
        public List<MTBRTCalibrationListReadbackCalibration> ScannerReadbackData { get; set; } = new List<MTBRTCalibrationListReadbackCalibration>();
    }

    public class MTBRTCalibrationListScannerFrequencyResponseData
    {
        public List<MTBRTCalibrationListFrequencyResponse> ScannerFrequencyResponseData { get; set; } = new List<MTBRTCalibrationListFrequencyResponse>();
    }
}
