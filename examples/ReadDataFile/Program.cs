// Opens the data file named on the command line (examples/Sample.d when none) and prints its devices and TIC.
using System;
using System.Data;
using System.IO;
using Agilent.MassSpectrometry.DataAnalysis;

// One DataAccess object serves each step: as IDataAccess it opens the file and lists devices, then
// as IReadChromatogram it extracts the TIC, so opening comes first and closing last.
string fileName = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "../../../../Sample.d");
using DataAccess dataAccess = new DataAccess();
IDataAccess file = dataAccess;
file.OpenDataFile(fileName);

Console.WriteLine("Devices:");
foreach (DataRow row in file.FileInformation.GetDeviceTable(StoredDataType.ScanRecord).Rows)
    Console.WriteLine("  " + row["DisplayName"] + " (" + (DeviceType)(int)row["Type"] + ")");

IChromatogram tic = ((IReadChromatogram)dataAccess).ReadChromatogram(new PSetExtractChrom { ChromatogramType = ChromType.TIC })[0];
IFXArrayStore points = (IFXArrayStore)tic.XYStore;
Console.WriteLine("TIC (" + tic.Description.DataSource.DeviceName + ", x in " + ((IXYData)tic).DataUnits.XUnit + "):");
// X and Y arrays share each index, pairing values per line.
for (int i = 0; i < points.GetXArray().Length; i++)
    Console.WriteLine("  " + points.GetXArray()[i].ToString("0.000") + "  " + points.GetYArray()[i]);
file.CloseDataFile();
