/*
 * Backs a screen that shows two of a patient's reports side by side, each with a top chart and a
 * bottom chart held in LiveCharts series collections. Picking a report on either side, or running
 * ReloadChartsCommand, calls ReloadChartsFunc. That method resets the shared Y range and rebuilds
 * each chart whose report is selected; the bottom charts also follow a code string in
 * BottomLeftType or BottomRightType. Each Load or Add helper clears its target collection and
 * fills it from the report's repetitions or from all of the patient's matching reports. As it
 * reads values it widens the common Y range through SetAxisYLimits, which scales by the same
 * 0.0098 factor as the chart mappers, so the points and the axis use the same units.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using System.Windows.Media;
using JALTANIX.Muskelkraftmessung.Sources.Model;
using JALTANIX.Muskelkraftmessung.Values;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using Prism.Commands;

namespace JALTANIX.Muskelkraftmessung.Sources.ViewModel
{
	public class ComparisonViewModel : BaseViewModel
	{
		#region Properties

		/// <summary>
		/// Source of both report lists and of the patient-wide historic series. The list getters
		/// read CurrentPatient.Reports directly, so it has to be set before any view reads them.
		/// </summary>
		public Patient CurrentPatient
		{
			get => _currentPatient;
			set
			{
				_currentPatient = value;
				OnPropertyChanged(nameof(CurrentPatient));
			}
		}

		public MainViewModel MainViewModel
		{
			get => _mainViewModel;
			set
			{
				if (value == _mainViewModel) return;
				_mainViewModel = value;
				OnPropertyChanged(nameof(MainViewModel));
			}
		}

		/// <summary>
		/// Built fresh on every read from the patient's reports, minus the one chosen on the right,
		/// so a report can't be picked on both sides. The right-side setter raises a change for
		/// this property so bound views read it again.
		/// </summary>
		public ObservableCollection<Report> LeftSideReports
		{
			get
			{
				return new ObservableCollection<Report>(CurrentPatient.Reports.Where(r => r != SelectedRightReport));
			}
		}

		/// <summary>
		/// Setting a left report re-filters the right list and re-raises the mode and type flags.
		/// It then rebuilds all charts, the right ones included.
		/// </summary>
		public Report SelectedLeftReport
		{
			get => _selectedLeftReport;
			set
			{
				_selectedLeftReport = value;
				OnPropertyChanged(nameof(SelectedLeftReport));
				OnPropertyChanged(nameof(RightSideReports));
				RefreshCombos();

				ReloadChartsFunc(null);
			}
		}

		/// <summary>
		/// Mirror of LeftSideReports: a new collection on every read, leaving out the report
		/// selected on the left.
		/// </summary>
		public ObservableCollection<Report> RightSideReports
		{
			get
			{
				return new ObservableCollection<Report>(CurrentPatient.Reports.Where(r => r != SelectedLeftReport));
			}
		}

		/// <summary>
		/// Like SelectedLeftReport, a change here re-filters the opposite list and reloads every
		/// chart through ReloadChartsFunc.
		/// </summary>
		public Report SelectedRightReport
		{
			get => _selectedRightReport;
			set
			{
				_selectedRightReport = value;
				OnPropertyChanged(nameof(SelectedRightReport));
				OnPropertyChanged(nameof(LeftSideReports));
				RefreshCombos();
				ReloadChartsFunc(null);
			}
		}

		/// <summary>
		/// The four collections are assigned once in the constructor. The loaders clear and refill
		/// them rather than assigning new ones, so bindings made once keep seeing the current
		/// series.
		/// </summary>
		public SeriesCollection TopLeftSeries { get; set; }
		public SeriesCollection TopRightSeries { get; set; }

		public SeriesCollection BottomLeftSeries { get; set; }

		public SeriesCollection BottomRightSeries { get; set; }

		public string TopLeftType
		{
			get => topLeftType;
			set { topLeftType = value; OnPropertyChanged(nameof(TopLeftType)); }
		}

		public string TopRightType
		{
			get => topRightType;
			set { topRightType = value; OnPropertyChanged(nameof(TopRightType)); }
		}

		/// <summary>
		/// ReloadChartsFunc reads BottomLeftType and BottomRightType as codes. A first letter S
		/// means session history, P means patient history, C (right side only) means max
		/// comparison, and the prefix FC means finger box plot. The next character is passed on as
		/// the orientation, where E selects extension.
		/// </summary>
		public string BottomLeftType
		{
			get => bottomLeftType;
			set { bottomLeftType = value; OnPropertyChanged(nameof(BottomLeftType)); }
		}

		public string BottomRightType
		{
			get => bottomRightType;
			set { bottomRightType = value; OnPropertyChanged(nameof(BottomRightType)); }
		}

		public string TopLeftAxisXTitle
		{
			get => topLeftAxisXTitle;
			set { topLeftAxisXTitle = value; OnPropertyChanged(nameof(TopLeftAxisXTitle)); }
		}
		public string TopRightAxisXTitle
		{
			get => topRightAxisXTitle;
			set { topRightAxisXTitle = value; OnPropertyChanged(nameof(TopRightAxisXTitle)); }
		}
		public string BottomLeftAxisXTitle
		{
			get => bottomLeftAxisXTitle;
			set { bottomLeftAxisXTitle = value; OnPropertyChanged(nameof(BottomLeftAxisXTitle)); }
		}
		public string BottomRightAxisXTitle
		{
			get => bottomRightAxisXTitle;
			set { bottomRightAxisXTitle = value; OnPropertyChanged(nameof(BottomRightAxisXTitle)); }
		}
		/// <summary>
		/// Category labels for the bottom X axes. They are set only for the finger box plot and
		/// cleared to null for every other bottom chart.
		/// </summary>
		public string[] BottomLeftAxisXLabels
		{
			get => bottomLeftAxisXLabels;
			set { bottomLeftAxisXLabels = value; OnPropertyChanged(nameof(BottomLeftAxisXLabels)); }
		}
		public string[] BottomRightAxisXLabels
		{
			get => bottomRightAxisXLabels;
			set { bottomRightAxisXLabels = value; OnPropertyChanged(nameof(BottomRightAxisXLabels)); }
		}

		/// <summary>
		/// One Y range is shared by all four charts. ReloadChartsFunc resets it to -1..1, and
		/// SetAxisYLimits only ever widens it.
		/// </summary>
		public double AxisYMax
		{
			get => _axisYMax;
			set { _axisYMax = value; OnPropertyChanged(nameof(AxisYMax)); }
		}
		public double AxisYMin
		{
			get => _axisYMin;
			set { _axisYMin = value; OnPropertyChanged(nameof(AxisYMin)); }
		}
		public double AxisStep { get; set; }
		public double AxisUnit { get; set; }

		/// <summary>
		/// These flags depend only on the current selections, so RefreshCombos re-raises them after
		/// every selection change.
		/// </summary>
		public bool FixedAngleLeft => SelectedLeftReport != null && SelectedLeftReport.Mode == "FixedAngle";
		public bool FixedAngleRight => SelectedRightReport != null && SelectedRightReport.Mode == "FixedAngle";
		public bool FingersLeft => SelectedLeftReport != null && SelectedLeftReport.Type == "Fingers";
		public bool FingersRight => SelectedRightReport != null && SelectedRightReport.Type == "Fingers";

		/// <summary>
		/// True only when both sides are selected, have the same Type and differ in Side, for
		/// example a wrist report on one side and a wrist report of the other side.
		/// </summary>
		public bool ShowMaxComparisonChart => SelectedLeftReport != null && SelectedRightReport != null
			&& SelectedLeftReport.Type == SelectedRightReport.Type && SelectedLeftReport.Side != SelectedRightReport.Side;
		#endregion Properties

		#region Private fields
		private Patient _currentPatient;
		private MainViewModel _mainViewModel;

		private ObservableCollection<Report> _leftSideReports;

		private Report _selectedLeftReport;

		private ObservableCollection<Report> _rightSideReports;

		private Report _selectedRightReport;

		private string topLeftType;
		private string topRightType;
		private string bottomLeftType;
		private string bottomRightType;

		private string topLeftAxisXTitle;
		private string topRightAxisXTitle;
		private string bottomLeftAxisXTitle;
		private string bottomRightAxisXTitle;
		private string[] bottomLeftAxisXLabels;
		private string[] bottomRightAxisXLabels;

		private double _axisYMax;
		private double _axisYMin;

		/// <summary>
		/// Supplies every localized series title and axis title used below.
		/// </summary>
		private ResourceManager _res = Constants.GetResourceManager();
		#endregion Private fields

		public DelegateCommand<object> ReloadChartsCommand { get; set; }

		/// <summary>
		/// The constructor sets the selections' context, the starting axis values and the empty
		/// collections, then registers how Measure and AngleValueMeasure map to chart points.
		/// </summary>
		public ComparisonViewModel(MainViewModel mainVM, Patient currentPatient)
		{
			MainViewModel = mainVM;
			CurrentPatient = currentPatient;

			AxisStep = 1;
			AxisUnit = 50;
			// Starting from the default limits of 0, value 0 with margin 10 gives a range of
			// -10..10 until the first reload.
			SetAxisYLimits(0, 10);

			TopLeftSeries = new SeriesCollection();
			TopRightSeries = new SeriesCollection();

			BottomLeftSeries = new SeriesCollection();
			BottomRightSeries = new SeriesCollection();

			// Y is the raw Value scaled by 0.0098; for example, Value 500 plots at 4.9. X is Time
			// divided by 1000 and rounded to two decimals.
			CartesianMapper<Measure> mapperXY = Mappers.Xy<Measure>()
				.X(model => Math.Round(model.Time / 1000, 2))
				.Y(model => model.Value * 0.0098);

			CartesianMapper<AngleValueMeasure> mapperXY2 = Mappers.Xy<AngleValueMeasure>()
				.X(model => model.Angle)
				.Y(model => model.Value * 0.0098);

			// Charting.For registers these mappers globally in LiveCharts, so every series holding
			// Measure or AngleValueMeasure values uses them, in any chart.
			Charting.For<Measure>(mapperXY, SeriesOrientation.Horizontal);
			Charting.For<AngleValueMeasure>(mapperXY2, SeriesOrientation.Horizontal);

			TopLeftAxisXTitle = _res.GetString("AxisTitleAngle");
			TopRightAxisXTitle = _res.GetString("AxisTitleAngle");
			BottomLeftAxisXTitle = _res.GetString("AxisTitleAngle");
			BottomRightAxisXTitle = _res.GetString("AxisTitleAngle");

			BottomLeftAxisXLabels = new string[4];
			BottomRightAxisXLabels = new string[4];

			// The command parameter is ignored. The selection setters call the same method
			// directly, passing null.
			ReloadChartsCommand = new DelegateCommand<object>(ReloadChartsFunc);
		}

		/// <summary>
		/// Rebuilds up to four charts in a fixed order: top left, top right, bottom left, bottom
		/// right. Because the Y range is reset first and only widened afterwards, the final range
		/// covers the values of every chart rebuilt in this call.
		/// </summary>
		public void ReloadChartsFunc(object param)
		{
			AxisYMax = 1;
			AxisYMin = -1;
			
			// With no report on a side, its top chart keeps whatever it showed before; nothing is
			// cleared.
			if (SelectedLeftReport != null)
			{
				TopLeftAxisXTitle = _res.GetString("AxisTitleAngle");
				// FixedAngle reports plot values over time from the first repetition, so the axis
				// title switches to time. Other modes plot the maximum per angle.
				if (SelectedLeftReport.Mode == "FixedAngle")
				{
					LoadStaticSeries(SelectedLeftReport, TopLeftSeries);
					TopLeftAxisXTitle = _res.GetString("AxisTitleTime");
				}
				else
					LoadMaxFlexExtSeries(SelectedLeftReport, TopLeftSeries);
			}

			if (SelectedRightReport != null)
			{
				TopRightAxisXTitle = _res.GetString("AxisTitleAngle");
				if (SelectedRightReport.Mode == "FixedAngle")
				{
					LoadStaticSeries(SelectedRightReport, TopRightSeries);
					TopRightAxisXTitle = _res.GetString("AxisTitleTime");
				}
				else
					LoadMaxFlexExtSeries(SelectedRightReport, TopRightSeries);
			}

			// Bottom left combo
			if (SelectedLeftReport != null && BottomLeftType != null)
			{
				BottomLeftAxisXTitle = _res.GetString("AxisTitleAngle");
				// Labels are cleared here and set again only in the finger branch, where the X
				// positions are finger indices rather than numbers.
				BottomLeftAxisXLabels = null;
				// Examples: "SE" gives the session history for orientation E, "PF" gives the
				// patient history for F, and "FCE" gives the finger box plot for E.
				if (BottomLeftType.Substring(0, 1) == "S")
				{
					LoadSessionHistoricSeries(SelectedLeftReport, BottomLeftSeries, BottomLeftType.Substring(1, 1));
				}
				else if (BottomLeftType.Substring(0, 1) == "P")
				{
					if (SelectedLeftReport.Mode == "FixedAngle")
					{
						LoadFixedAngleHistoricSeries(SelectedLeftReport, BottomLeftSeries, BottomLeftType.Substring(1, 1));
						BottomLeftAxisXTitle = _res.GetString("AxisTitleTime");
					} else
						LoadPatientHistoricSeries(SelectedLeftReport, BottomLeftSeries, BottomLeftType.Substring(1, 1));
				}
				else if (BottomLeftType.Substring(0, 2) == "FC" && SelectedLeftReport.Type == "Fingers")
				{
					BottomLeftAxisXTitle = _res.GetString("Fingers");
					BottomLeftAxisXLabels = MainViewModel.SessionViewModel.GetFingerNames(SelectedLeftReport.Side);
					LoadFingersBoxPlotSeries(SelectedLeftReport, BottomLeftSeries, BottomLeftType.Substring(2, 1));
				}
			}

			// Bottom right combo
			if (SelectedRightReport != null && BottomRightType != null)
			{
				BottomRightAxisXTitle = _res.GetString("AxisTitleAngle");
				BottomRightAxisXLabels = null;
				if (BottomRightType.Substring(0, 1) == "S")
				{
					LoadSessionHistoricSeries(SelectedRightReport, BottomRightSeries, BottomRightType.Substring(1, 1));

				}
				else if (BottomRightType.Substring(0, 1) == "P")
				{
					if (SelectedRightReport.Mode == "FixedAngle")
					{ 
						LoadFixedAngleHistoricSeries(SelectedRightReport, BottomRightSeries, BottomRightType.Substring(1, 1));
						BottomRightAxisXTitle = _res.GetString("AxisTitleTime");
					} else
						 LoadPatientHistoricSeries(SelectedRightReport, BottomRightSeries, BottomRightType.Substring(1, 1));	
				}
				else if (BottomRightType.Substring(0, 1) == "C" && SelectedLeftReport != null)
				{
					LoadMaxComparisonSeries(SelectedLeftReport, SelectedRightReport, BottomRightSeries);
				}
				else if (BottomRightType.Substring(0, 2) == "FC" && SelectedRightReport.Type == "Fingers")
				{
					BottomRightAxisXTitle = _res.GetString("Fingers");
					BottomRightAxisXLabels = MainViewModel.SessionViewModel.GetFingerNames(SelectedRightReport.Side);
					LoadFingersBoxPlotSeries(SelectedRightReport, BottomRightSeries, BottomRightType.Substring(2, 1));
				}
			}
		}

		/// <summary>
		/// Raises changes for both list properties so bound views read them again, which rebuilds
		/// both filtered collections from CurrentPatient.Reports.
		/// </summary>
		public void RefreshLists()
		{
			OnPropertyChanged(nameof(LeftSideReports));
			OnPropertyChanged(nameof(RightSideReports));
		}

		/// <summary>
		/// Re-raises every flag derived from the two selections, so visibility bound to them
		/// follows the current reports.
		/// </summary>
		public void RefreshCombos()
		{
			OnPropertyChanged(nameof(FixedAngleLeft));
			OnPropertyChanged(nameof(FixedAngleRight));
			OnPropertyChanged(nameof(FingersLeft));
			OnPropertyChanged(nameof(FingersRight));
			OnPropertyChanged(nameof(ShowMaxComparisonChart));
		}

		/// Private 
		private void LoadStaticSeries(Report report, SeriesCollection serie)
		{
			// Draws raw extension and flexion curves from the first repetition only. A Wrist
			// report gets one pair of curves; any other type gets four pairs, one per finger name.
			// A Wrist report adds its own Measure objects. Other types copy each measure into a
			// new Measure whose Value is that finger's entry, keeping the original time and angle.
			// The zero line is added last.
			serie.Clear();

			string[] fingerNames = MainViewModel.SessionViewModel.GetFingerNames(report.Side);

			// Index i doubles as the finger index into fingerNames and measure.Values, so
			// non-wrist reports need at least four entries in both.
			int iteration = report.Type == "Wrist" ? 1 : 4;
			for (int i = 0; i < iteration; i++)
			{
				string title = report.Type == "Wrist" ? "" : " - " + fingerNames[i];

				var extSerie = new LineSeries
				{
					Title = _res.GetString("Extension") + title,
					PointGeometry = null,
					LineSmoothness = 0,
					StrokeThickness = 2,
					Stroke = null,
					Fill = Brushes.Transparent,
					Values = new ChartValues<Measure>()
				};

				var flexSerie = new LineSeries
				{
					Title = _res.GetString("Flexion") + title,
					PointGeometry = null,
					LineSmoothness = 0,
					StrokeThickness = 2,
					Stroke = null,
					Fill = Brushes.Transparent,
					Values = new ChartValues<Measure>()
				};

				foreach (Measure measure in report.Repetitions[0].ExtensionMeasures)
				{
					Measure chartMeasure;
					if (report.Type == "Fingers")
					{
						chartMeasure = new Measure
						{
							Time = measure.Time,
							Value = measure.Values[i],
							Angle = measure.Angle
						};
					}
					else
					{
						chartMeasure = measure;
					}
					extSerie.Values.Add(chartMeasure);
					// Every plotted point widens the shared Y range, so the axis fits the extremes
					// of both sides.
					SetAxisYLimits(chartMeasure.Value);
				}
				foreach (Measure measure in report.Repetitions[0].FlexionMeasures)
				{
					Measure chartMeasure;
					if (report.Type == "Fingers")
					{
						chartMeasure = new Measure
						{
							Time = measure.Time,
							Value = measure.Values[i],
							Angle = measure.Angle
						};
					}
					else
					{
						chartMeasure = measure;
					}
					flexSerie.Values.Add(chartMeasure);
					SetAxisYLimits(chartMeasure.Value);
				}

				serie.Add(extSerie);
				serie.Add(flexSerie);

			}

			AddZeroSerie(report, serie);
		}

		/// <summary>
		/// Builds one candle and one median point per finger, at indices 0 to 3, from the report's
		/// per-finger statistics for the given orientation. The Q1 and Q3 helpers receive the
		/// median computed here.
		/// </summary>
		private void LoadFingersBoxPlotSeries(Report report, SeriesCollection serie, string orientation)
		{

			serie.Clear();

			var serieBox = new CandleSeries
			{
				Title = orientation == "F" ? _res.GetString("Flexion") : _res.GetString("Extension"),
				Stroke = Brushes.Transparent,
				Fill = Brushes.DeepSkyBlue,
				IncreaseBrush = Brushes.DeepSkyBlue,
				Values = new ChartValues<OhlcPoint>()
			};
						
			var serieMedian = new LineSeries
			{
				Title = _res.GetString("Median"),
				StrokeThickness = 0,
				Stroke = Brushes.DarkGray,
				Fill = Brushes.Transparent,
				Values = new ChartValues<double>()
			};



			for (int i = 0; i < 4; i++)
			{

				var median = report.GetFingerMedian(report.GetAllFingerValues(i, orientation));
				serieMedian.Values.Add(median * 0.0098);

				// OhlcPoint takes open, high, low and close. Q1 becomes the open, Q3 the close,
				// and the maximum and minimum become the high and low, so each candle spans Q1 to
				// Q3 with whiskers from min to max. The scaling is applied here because these
				// points are not Measure values and don't pass through the registered mappers.
				serieBox.Values.Add(new OhlcPoint(

					report.GetQ1Finger(i, orientation, median) * 0.0098,
					report.GetMaxFinger(i, orientation) * 0.0098,
					report.GetMinFinger(i, orientation) * 0.0098,
					report.GetQ3Finger(i, orientation, median) * 0.0098

				));

				// The unscaled maximum is passed because SetAxisYLimits applies 0.0098 itself. The
				// margin here is 5 instead of the default 10.
				SetAxisYLimits(report.GetMaxFinger(i, orientation), 5);
			}
			
			serie.Add(serieBox);
			serie.Add(serieMedian);
			
		}

		/// <summary>
		/// Overlays both reports' flexion and extension maxima as four series, with the report date
		/// in each title so the two sessions can be told apart. The zero line uses the left
		/// report's range.
		/// </summary>
		private void LoadMaxComparisonSeries(Report leftReport, Report rightReport, SeriesCollection serie)
		{
			serie.Clear();

			AddMaxSeries(leftReport, serie, "F", true);
			AddMaxSeries(leftReport, serie, "E", true);

			AddMaxSeries(rightReport, serie, "F", true);
			AddMaxSeries(rightReport, serie, "E", true);

			AddZeroSerie(leftReport, serie);
		}

		/// <summary>
		/// Wrist reports get one maximum curve per orientation. Other types get one curve per
		/// finger for each orientation, so eight in total.
		/// </summary>
		private void LoadMaxFlexExtSeries(Report report, SeriesCollection serie)
		{
			serie.Clear();

			if (report.Type == "Wrist")
			{
				AddMaxSeries(report, serie, "F");
				AddMaxSeries(report, serie, "E");
			}
			else
			{
				AddMaxSeriesFingers(report, serie, "F");
				AddMaxSeriesFingers(report, serie, "E");
			}
			AddZeroSerie(report, serie);
		}

		/// <summary>
		/// For every whole angle from the truncated MinAngle up to MaxAngle, takes the largest
		/// value at that angle within each repetition, then the largest across repetitions. Angles
		/// with no measure in any repetition get no point, so gaps are skipped rather than drawn at
		/// zero. For example, at angle 12, repetition one has 300 and 340 and repetition two has
		/// 320, giving point (12, 340).
		/// </summary>
		private void AddMaxSeries(Report report, SeriesCollection serie, string orientation, bool showDate = false)
		{
			double min = report.MinAngle.Angle;

			double max = report.MaxAngle.Angle;


			string dateInfo = showDate ? " - " + report.Date.ToString("dd.MM.yyyy HH:mm") : "";



			var maxSerie = new LineSeries
			{
				Values = new ChartValues<AngleValueMeasure>(),
				Title = _res.GetString("Max") + " - " + orientation + dateInfo,
				PointGeometry = null,
				LineSmoothness = 0,
				StrokeThickness = 2,
				Stroke = null,
				Fill = Brushes.Transparent
			};

			for (int i = (int)min; i <= max; i++)
			{

				// -1 marks that no value has been taken yet, so the first maximum found always
				// replaces it.
				double value = -1;
				bool any = false;
				foreach (Repetition repetition in report.Repetitions)
				{
					var measures = orientation == "E" ?
						repetition.ExtensionMeasures.Where((x) => (int)x.Angle == i) :
						repetition.FlexionMeasures.Where((x) => (int)x.Angle == i);

					Measure maxMeasure = null;

					// Aggregate without a seed is only called with two or more items; on a tie it
					// keeps the current maximum. A single match is taken as it is.
					if (measures.Count() > 1)
					{
						maxMeasure = measures.Aggregate((curMax, x) => (curMax.Value > x.Value ? curMax : x));
					}
					else if (measures.Count() == 1)
					{
						maxMeasure = measures.First();
					}

					if (maxMeasure == null) continue;
					any = true;
					value = (value != -1 && value > maxMeasure.Value) ? value : maxMeasure.Value;
					SetAxisYLimits(maxMeasure.Value);
				}
				if (any)
				{
					maxSerie.Values.Add(new AngleValueMeasure
					{
						Angle = i,
						Value = value
					});
				}
			}

			serie.Add(maxSerie);
		}

		/// <summary>
		/// Builds four series, one per finger index 0 to 3, walking the angles the same way as
		/// AddMaxSeries. Here each repetition contributes only its first measure at an angle, and
		/// the value read is that finger's entry in Values.
		/// </summary>
		private void AddMaxSeriesFingers(Report report, SeriesCollection serie, string orientation, bool showDate = false)
		{
			double min = report.MinAngle.Angle;

			double max = report.MaxAngle.Angle;
			
			string[] fingerNames = MainViewModel.SessionViewModel.GetFingerNames(report.Side);

			string dateInfo = showDate ? " - " + report.Date.ToString("dd.MM.yyyy HH:mm") : "";

			for (int j = 0; j <= 3; j++)
			{
				var maxSerie = new LineSeries
				{
					Values = new ChartValues<AngleValueMeasure>(),
					Title = _res.GetString("Max") + " - " + fingerNames[j] + " - "  + orientation + dateInfo,
					PointGeometry = null,
					LineSmoothness = 0,
					StrokeThickness = 2,
					Stroke = null,
					Fill = Brushes.Transparent
				};

				for (int i = (int) min; i <= max; i++)
				{
					double value = -1;
					bool any = false;
					foreach (Repetition repetition in report.Repetitions)
					{
						Measure found;

						if (orientation == "E")
						{
							found = repetition.ExtensionMeasures.FirstOrDefault((x) => (int) x.Angle == i);
						}
						else
						{
							found = repetition.FlexionMeasures.FirstOrDefault((x) => (int) x.Angle == i);
						}

						if (found == null) continue;
						any = true;
						// Same running maximum as AddMaxSeries, with -1 meaning no value taken
						// yet, applied to a single finger's value.
						value = (value != -1 && value > found.Values[j]) ? value : found.Values[j];
						SetAxisYLimits(found.Values[j]);

					}

					if (any)
						maxSerie.Values.Add(new AngleValueMeasure
						{
							Angle = i,
							Value = value
						});
				}

				serie.Add(maxSerie);
			}

		}

		/// <summary>
		/// Draws a flat line at 0 across the report's X range: from MinTime to MaxTime for
		/// FixedAngle reports, otherwise from MinAngle to MaxAngle, matching the X axis of the
		/// chart it is added to.
		/// </summary>
		private void AddZeroSerie(Report report, SeriesCollection serie, string orientation = "F")
		{
			if (report.Mode == "FixedAngle")
			{
				double min = report.MinTime.Time;
				double max = report.MaxTime.Time;
				var zeroSerie = new LineSeries
				{
					Values = new ChartValues<TimeValueMeasure>()
					{
						new TimeValueMeasure {Value= 0,Time= min},
						new TimeValueMeasure {Value=0, Time=max }
					},
					Stroke = Brushes.DarkSlateGray,
					StrokeThickness = 1,
					Fill = Brushes.Transparent,
					PointGeometry = null,
				};
				serie.Add(zeroSerie);
			}
			else
			{
				double min = report.MinAngle.Angle;
				double max = report.MaxAngle.Angle;
				var zeroSerie = new LineSeries
				{
					Values = new ChartValues<AngleValueMeasure>()
					{
						new AngleValueMeasure {Value= 0,Angle= min},
						new AngleValueMeasure {Value=0, Angle=max }
					},
					Stroke = Brushes.DarkSlateGray,
					StrokeThickness = 1,
					Fill = Brushes.Transparent,
					PointGeometry = null,
				};
				serie.Add(zeroSerie);
			}

		}



		/// <summary>
		/// For FixedAngle reports, builds min, average and max series over time, pooled from every
		/// patient report with the same Type, Side and Mode. Sampling runs in steps of 50 time
		/// units, up to the last time in the selected report's first repetition for the chosen
		/// orientation.
		/// </summary>
		private void LoadFixedAngleHistoricSeries(Report report, SeriesCollection serie, string orientation)
		{
			double min = 0;
			double max = 0;

			try
			{
				// Last() throws InvalidOperationException on an empty list. max then stays 0, so
				// the loop below only samples time 0.
				max = orientation == "E" ? report.Repetitions[0].ExtensionMeasures.Last().Time : report.Repetitions[0].FlexionMeasures.Last().Time;
			}
			catch (InvalidOperationException)
			{
				Console.WriteLine("No values for report");
			}

			serie.Clear();

			var minSerie = new LineSeries
			{
				Values = new ChartValues<Measure>(),
				Title = _res.GetString("Min"),
				Fill = Brushes.White,
				Stroke = Brushes.White,
				PointGeometry = null
			};

			var avgSerie = new LineSeries
			{
				Values = new ChartValues<Measure>(),
				Title = _res.GetString("Avg"),
				Fill = Brushes.Transparent,
				Stroke = Brushes.Black,
				PointGeometry = null
			};

			var maxSerie = new LineSeries
			{
				Values = new ChartValues<Measure>(),
				Title = _res.GetString("Max"),
				Fill = Brushes.LightBlue,
				Stroke = Brushes.LightBlue,
				PointGeometry = null
			};

			// This filter also matches the selected report itself, so its repetitions are part of
			// the pool.
			var reports = CurrentPatient.Reports.Where(el => el.Type == report.Type && el.Side == report.Side && el.Mode == report.Mode);

			// Each step i looks in the window from i - 25 to i + 25 inclusive, since 50 / 2 is the
			// integer 25. For example, step 100 takes, from each repetition, the first measure
			// timed between 75 and 125.
			for (int i = (int)min; i <= max; i += 50)
			{
				bool any = false;
				double minValue = -1;
				double maxValue = -1;
				double avgValue = 0;
				int repCount = 0;

				foreach (var patientReport in reports)
				{
					foreach (var repetition in patientReport.Repetitions)
					{
						var found =
							orientation == "E"
								? repetition.ExtensionMeasures.FirstOrDefault((x) => x.Time >= i - (50 / 2) && x.Time <= i + (50 / 2))
								: repetition.FlexionMeasures.FirstOrDefault((x) => x.Time >= i - (50 / 2) && x.Time <= i + (50 / 2));
						if (found == null)
							continue;
						any = true;
						repCount++;
						// Wrist reports use the single Value. Other types take min and max from
						// the smallest and largest finger entry, but still add Value to the
						// average.
						if (report.Type == "Wrist")
						{
							minValue = (minValue != -1 && minValue < found.Value) ? minValue : found.Value;
							maxValue = (maxValue != -1 && maxValue > found.Value) ? maxValue : found.Value;
							avgValue += found.Value;
							SetAxisYLimits(found.Value);
						}
						else
						{
							minValue = (minValue != -1 && minValue < found.Values.Min()) ? minValue : found.Values.Min();
							maxValue = (maxValue != -1 && maxValue > found.Values.Max()) ? maxValue : found.Values.Max();
							avgValue += found.Value;
							SetAxisYLimits(found.Values.Max());
						}
					}
				}

				// With no match, repCount is 0 and 0 / 0 gives NaN, but that point is skipped
				// because any is false.
				avgValue /= repCount;
				if (any)
				{
					minSerie.Values.Add(new Measure { Time = i, Value = minValue });
					maxSerie.Values.Add(new Measure { Time = i, Value = maxValue });
					avgSerie.Values.Add(new Measure { Time = i, Value = avgValue });
				}
			}

			serie.Add(maxSerie);
			serie.Add(avgSerie);
			serie.Add(minSerie);

			AddZeroSerie(report, serie, orientation);
		}

		/// <summary>
		/// Builds min, average and max series over the selected report's own repetitions, for each
		/// whole angle in its range. Each repetition contributes the first measure at that angle.
		/// </summary>
		private void LoadSessionHistoricSeries(Report report, SeriesCollection serie, string orientation)
		{
			serie.Clear();

			double min = report.MinAngle.Angle;
			double max = report.MaxAngle.Angle;

			var minSerie = new LineSeries
			{
				Values = new ChartValues<AngleValueMeasure>(),
				Title = _res.GetString("Min"),
				Fill = Brushes.White,
				Stroke = Brushes.White,
				PointGeometry = null
			};

			var avgSerie = new LineSeries
			{
				Values = new ChartValues<AngleValueMeasure>(),
				Title = _res.GetString("Avg"),
				Fill = Brushes.Transparent,
				Stroke = Brushes.Black,
				PointGeometry = null
			};

			var maxSerie = new LineSeries
			{
				Values = new ChartValues<AngleValueMeasure>(),
				Title = _res.GetString("Max"),
				Fill = Brushes.LightBlue,
				Stroke = Brushes.LightBlue,
				PointGeometry = null
			};

			for (int i = (int)min; i <= max; i++)
			{
				double minValue = -1;
				double maxValue = -1;
				double avgValue = 0;
				int repCount = 0;
				bool any = false;

				foreach (Repetition repetition in report.Repetitions)
				{
					Measure found;

					if (orientation == "E")
					{
						found = repetition.ExtensionMeasures.FirstOrDefault((x) => (int)x.Angle == i);
					}
					else
					{
						found = repetition.FlexionMeasures.FirstOrDefault((x) => (int)x.Angle == i);
					}

					if (found == null) continue;
					any = true;
					repCount++;
					if (report.Type == "Wrist")
					{
						// Running min and max use -1 as "not yet set", so the first match fills
						// both, and later matches only move them outward.
						minValue = (minValue != -1 && minValue < found.Value) ? minValue : found.Value;
						maxValue = (maxValue != -1 && maxValue > found.Value) ? maxValue : found.Value;
						avgValue += found.Value;
						SetAxisYLimits(found.Value);
					}
					else
					{
						minValue = (minValue != -1 && minValue < found.Values.Min()) ? minValue : found.Values.Min();
						maxValue = (maxValue != -1 && maxValue > found.Values.Max()) ? maxValue : found.Values.Max();
						avgValue += found.Value;
						SetAxisYLimits(found.Values.Max());
					}
				}
				avgValue /= repCount;

				if (any)
				{
					minSerie.Values.Add(new AngleValueMeasure
					{
						Angle = i,
						Value = minValue
					});
					maxSerie.Values.Add(new AngleValueMeasure
					{
						Angle = i,
						Value = maxValue
					});
					avgSerie.Values.Add(new AngleValueMeasure
					{
						Angle = i,
						Value = avgValue
					});
				}

			}
			serie.Add(maxSerie);
			serie.Add(avgSerie);
			serie.Add(minSerie);

			AddZeroSerie(report, serie);
		}

		/// <summary>
		/// Returns a dashed gray series with the mean of the selected report's repetitions at each
		/// whole angle, without adding it to any collection; LoadPatientHistoricSeries adds it. It
		/// reads Value only and leaves the Y range unchanged.
		/// </summary>
		private LineSeries LoadSessionAverageForComparison(Report report, string orientation)
		{
			double min = report.MinAngle.Angle;
			double max = report.MaxAngle.Angle;

			var avgSerie = new LineSeries
			{
				Values = new ChartValues<AngleValueMeasure>(),
				Title = _res.GetString("AvgCurrentSession"),
				Fill = Brushes.Transparent,
				Stroke = Brushes.DimGray,
				StrokeDashArray = new DoubleCollection { 2 },
				PointGeometry = null
			};

			for (int i = (int)min; i <= max; i++)
			{

				double avgValue = 0;
				int repCount = 0;
				var any = false;

				foreach (Repetition repetition in report.Repetitions)
				{
					var found = orientation == "E" ? repetition.ExtensionMeasures.FirstOrDefault((x) => (int)x.Angle == i) : repetition.FlexionMeasures.FirstOrDefault((x) => (int)x.Angle == i);
					if (found == null) continue;

					any = true;
					repCount++;
					avgValue += found.Value;
				}
				// A zero repCount gives NaN here, but that angle is then dropped because any is
				// false.
				avgValue /= repCount;


				if (any)
					avgSerie.Values.Add(new AngleValueMeasure
					{
						Angle = i,
						Value = avgValue
					});

			}
			return avgSerie;
		}

		/// <summary>
		/// Builds the same min, average and max series as the session version, pooled over every
		/// repetition of every patient report sharing Type, Side and Mode with the selected one.
		/// Angles are walked only over the selected report's range, so values of other reports
		/// outside it are not drawn. Value is used for every report type.
		/// </summary>
		private void LoadPatientHistoricSeries(Report report, SeriesCollection serie, string orientation)
		{
			serie.Clear();

			double min = report.MinAngle.Angle;
			double max = report.MaxAngle.Angle;

			var minSerie = new LineSeries
			{
				Values = new ChartValues<AngleValueMeasure>(),
				Title = _res.GetString("Min"),
				Fill = Brushes.White,
				Stroke = Brushes.White,
				PointGeometry = null
			};

			var avgSerie = new LineSeries
			{
				Values = new ChartValues<AngleValueMeasure>(),
				Title = _res.GetString("Avg"),
				Fill = Brushes.Transparent,
				Stroke = Brushes.Black,
				PointGeometry = null
			};

			var maxSerie = new LineSeries
			{
				Values = new ChartValues<AngleValueMeasure>(),
				Title = _res.GetString("Max"),
				Fill = Brushes.LightBlue,
				Stroke = Brushes.LightBlue,
				PointGeometry = null
			};

			var avgComparisonSerie = LoadSessionAverageForComparison(report, orientation);


			var reports = CurrentPatient.Reports.Where(el => el.Type == report.Type && el.Side == report.Side && el.Mode == report.Mode);

			for (int i = (int)min; i <= max; i++)
			{
				double minValue = -1;
				double maxValue = -1;
				double avgValue = 0;
				int repCount = 0;
				bool hasAny = false;

				foreach (var patientReport in reports)
				{
					foreach (var repetition in patientReport.Repetitions)
					{
						var found =
							orientation == "E"
								? repetition.ExtensionMeasures.FirstOrDefault((x) => (int)x.Angle == i)
								: repetition.FlexionMeasures.FirstOrDefault((x) => (int)x.Angle == i);
						if (found == null)
							continue;

						hasAny = true;
						// For example, values 200, 150 and 260 at one angle give min 150, max 260
						// and average 610 / 3, about 203.3.
						minValue = (minValue != -1 && minValue < found.Value) ? minValue : found.Value;
						maxValue = (maxValue != -1 && maxValue > found.Value) ? maxValue : found.Value;
						avgValue += found.Value;
						repCount++;
						SetAxisYLimits(found.Value);

					}
				}
				avgValue /= repCount;

				if (hasAny)
				{
					minSerie.Values.Add(new AngleValueMeasure
					{
						Angle = i,
						Value = minValue
					});
					maxSerie.Values.Add(new AngleValueMeasure
					{
						Angle = i,
						Value = maxValue
					});
					avgSerie.Values.Add(new AngleValueMeasure
					{
						Angle = i,
						Value = avgValue
					});
				}
			}

			serie.Add(maxSerie);
			serie.Add(avgSerie);
			serie.Add(minSerie);
			// The session average is added after the pooled series, so it is drawn as an overlay
			// for comparison.
			serie.Add(avgComparisonSerie);


			AddZeroSerie(report, serie);

		}

		/// <summary>
		/// Scales the raw value by 0.0098, the mappers' factor, then moves the range outward so it
		/// holds value ± margin; it never narrows it. For example, with the reset range -1..1, raw
		/// 1000 becomes 9.8 and raises the maximum to 19.8. Since 9.8 - 10 = -0.2 is not below -1,
		/// the minimum stays -1.
		/// </summary>
		private void SetAxisYLimits(double value, double margin = 10)
		{
			value *= 0.0098;
			AxisYMax = value + margin > AxisYMax ? value + margin : AxisYMax;
			AxisYMin = value - margin < AxisYMin ? value - margin : AxisYMin;
		}
		
	}
}
