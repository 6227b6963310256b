/*
 * Simulates EDS quantification. Quantify blocks for one second, then builds one map per element
 * definition for each requested map type. Each map is a gray 24-bit image at the scan resolution
 * with the map type and the element name drawn in white. The image is packed into width*height*3
 * bytes with no row padding. A single random value is passed as both double arguments of the
 * EdsMap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using Fei.Applications.Perseus.Base.Types;
using Maps.Plugin.ChemiSem.Manager.Interfaces;
using Maps.LoggingService;

namespace Maps.Plugin.ChemiSem.Manager
{
	public sealed class SimulatedEdsAnalysisService : IEdsAnalysisService, IDisposable
	{
		private readonly IMixedLoggingService loggingService;

		public SimulatedEdsAnalysisService(IMixedLoggingService loggingService)
		{
			this.loggingService = loggingService;
		}

		public IEdsResult Quantify(string edsDataPath, ScanResolution resolution, IList<IElementDefinition> elementDefinitions, ChemiSemSal.EdsAnalysis.Interface.Image imageForSegmentation, bool processCountMap, bool processQuantMap, bool processPhaseMap, int countMapBinning, QuantMapsType quantMapsType)
		{
			this.loggingService.LogTrace(typeof(SimulatedEdsAnalysisService), $"Quantifying: {edsDataPath}");

			// This blocks the calling thread for one second before any map is built.
			Thread.Sleep(1000);
			var edsResult = new EdsResult();
			// Maps are added in the order count, quant, phase. For example, two elements with all
			// three flags set give six maps.
			if (processCountMap)
			{
				this.ProcessEdsMap(EdsMapType.Count, elementDefinitions, resolution, edsResult);
			}

			if (processQuantMap)
			{
				this.ProcessEdsMap(EdsMapType.Quant, elementDefinitions, resolution, edsResult);
			}

			if (processPhaseMap)
			{
				this.ProcessEdsMap(EdsMapType.Phase, elementDefinitions, resolution, edsResult);
			}

			return edsResult;
		}

		private void ProcessEdsMap(EdsMapType edsMapType, IList<IElementDefinition> elementDefinitions, ScanResolution resolution, EdsResult edsResult)
		{
			// An empty element list adds no maps for this type.
			foreach (var elementDefinition in elementDefinitions)
			{
				var data = this.PrepareSimulatedImage(resolution.Width, resolution.Height, elementDefinition.AtomicNumber, edsMapType);
				// The same random value between 0 and 1 is used for both double arguments.
				double x = new Random().NextDouble();
				edsResult.AddEdsMap(new EdsMap(data, resolution.Width, resolution.Height, x, x, elementDefinition.AtomicNumber, edsMapType));
			}
		}

		private byte[] PrepareSimulatedImage(int width, int height, int atomicNumber, EdsMapType edsMapType)
		{
			using (var b = new Bitmap(width, height, PixelFormat.Format24bppRgb))
			{
				using (Graphics graphics = Graphics.FromImage(b))
				{
					// Text starts 100 px in from the top-left corner. Drawing is clipped to the
					// bitmap, so text past the edges is not drawn.
					RectangleF layoutRectangle = new RectangleF(100f, 100f, (float)width, (float)height);
					using (var region = new Region(new Rectangle(0, 0, width, height)))
					{
						graphics.FillRegion(Brushes.Gray, region);
					}
					// The font size uses integer division: a height of 512 gives 512/5 = 102.
					using (Font font = new Font("Tahoma", (float)(height / 5), FontStyle.Bold))
					{
						graphics.SmoothingMode = SmoothingMode.AntiAlias;
						graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
						graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
						// The cast prints the element enum's name for the atomic number, and \r\n
						// puts it on a second line under the map type.
						graphics.DrawString($"{edsMapType}:\r\n{(Element)atomicNumber}", font, Brushes.White, layoutRectangle);
						graphics.Flush();
					}
				}

				BitmapData bitmapData = b.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, b.PixelFormat);
				// 24-bit bitmap rows are padded to a multiple of 4 bytes, so each row is copied
				// from its stride into width*3 bytes.
				var bytes = new byte[width * height * 3];
				for (int row = 0; row < height; row++)
				{
					// With width 101, each row holds 303 bytes inside a stride of 304. Row 2 is
					// read from Scan0+608 and written at offset 606.
					Marshal.Copy(bitmapData.Scan0 + row * bitmapData.Stride, bytes, row * width * 3, width * 3);
				}

				return bytes;
			}
		}

		public void Dispose()
		{
		}
	}
}
