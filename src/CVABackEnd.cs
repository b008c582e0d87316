/*
 * Defines the objects a frontend and this backend exchange, and runs one data collection per
 * submitted message. BackEndMessage bundles one Property per PropertyOption value, a Status, an
 * Overall value table and two Traces. Assigning a message to BackEnd.Portal (or calling PortalSet)
 * stores it, connects the Device if needed, turns the message's properties into a Request, runs
 * Device.Collect and writes results and the final OperatingState back into that same message
 * object. Reading Portal, PortalGet or NewMessage returns whichever message was stored last.
 */
using System;

namespace CVABackEnd
{
	// class Status
	//
	// handle backend state and operational mode
	//

	public class Status
	{
		public MediumOption Medium
		{
			get { return _Medium; }
			set { _Medium = value; }
		}

		public enum MediumOption
		{
			None = 0,
			USB = 1,
			WiFi = 2,
		}

		private MediumOption _Medium = MediumOption.None;

		public OperatingStateOption OperatingState
		{
			get { return _OperatingState; }
			set { _OperatingState = value; }
		}

		/// <summary>
		/// Within PortalSet, Fatal marks a failed connection or a timeout and Complete marks copied
		/// results.
		/// </summary>
		public enum OperatingStateOption
		{
			Idle = 0,
			Collecting = 1,
			Uploading = 2,
			Processing = 3,
			Complete = 4,
			Warning = 5,
			Fatal = 6
		}

		private OperatingStateOption _OperatingState = OperatingStateOption.Idle;

		public int Progress
		{
			get { return _Progress; }
			set { _Progress = value; }
		}

		private int _Progress = 0;

		public string Text
		{
			get { return _Text; }
			set { _Text = value; }
		}

		/// <summary>
		/// Null until set; PortalSet writes it only on its failure paths, so a successful
		/// collection leaves it unchanged.
		/// </summary>
		private string _Text;
	
	};

	// class State
	//
	// keys/text backend to frontend
	//

	public class State
	{
		// key option

		public StateOption Key
		{
			get { return _Key; }
			set { _Key = value; }
		}

		/// <summary>
		/// Idle is the only key defined, so Key has no other named value.
		/// </summary>
		public enum StateOption
		{
			Idle = 0,
		}

		private StateOption _Key = StateOption.Idle;

		// text

		public string Text
		{
			get { return _Text; }
			set { _Text = value; }
		}

		private string _Text;

	};


	// class Property
	//
	// represents a common property
	// interpreted by both front and back
	//
	public class Property
	{
		/// <summary>
		/// Name is filled from the PropertyOption name by BackEndMessage; Text is the single stored
		/// value that Integer, Selection and Real all parse and overwrite.
		/// </summary>
		public string Name {get; set;}
		public string Text {get; set;}

		public int Integer
		{
			get
			{
				// Int32.Parse uses the current culture; null, empty, non-numeric or out-of-range
				// Text throws here and comes back as 0, so 0 cannot be told apart from a failure:
				// "12" gives 12 but "1.5" gives 0.
				try
				{
					return Int32.Parse(Text);
				}
				catch(Exception)
				{
					return 0;
				}
			}

			set
			{
				Text = value.ToString();
			}
		}


		/// <summary>
		/// Reads and writes the same Text as Integer, so the two always agree.
		/// </summary>
		public int Selection
		{
			get
			{
				try
				{
					return Int32.Parse(Text);
				}
				catch(Exception)
				{
					return 0;
				}
			}

			set
			{
				Text = value.ToString();
			}
		}

		public double Real
		{
			get
			{
				try
				{
					return Double.Parse(Text);
				}
				catch(Exception)
				{
					return 0;
				}
			}

			set
			{
				// F10 writes ten decimals, so Real = 3 stores "3.0000000000"; Integer and
				// Selection then return 0 because Int32.Parse rejects the fractional part.
				Text = value.ToString("F10");
			}
		}
	};

	// class PropertySet
	//
	// represnts a list of configuration parameters
	// shared between frontend and backend
	//

	public class PropertySet
	{
		public Property[] Properties;

		public PropertySet(int numProperties)
		{
			// Creates empty slots only; every element stays null until a Property is assigned to
			// it.
			Properties = new Property[numProperties];
		}

		private Property Get(PropertyOption propertyOption)
		{
			// Indexes by the enum's integer value, so slot order must follow PropertyOption order.
			return this.Properties[(int)propertyOption];
		}
	}

	// class Overall
	//

	public class Overall
	{
		public enum ValueOption
		{
			/// <summary>
			/// Each row holds RMS, Peak and CF for one letter group; Count comes after the twelve
			/// named values, so its value, 12, is the table size.
			/// </summary>
			A_RMS = 0, A_Peak, A_CF,
			V_RMS, V_Peak, V_CF,
			D_RMS, D_Peak, D_CF,
			E_RMS, E_Peak, E_CF,
			Count
		}

		public double[] Values {get;set;}

		// construtor

		public Overall()
		{
			Values=new double[(int) ValueOption.Count];
		}
	};

	// class Trace
	//

	public class Trace
	{
		/// <summary>
		/// Null until assigned; PortalSet fills TimeWave and Spectrum data for non-overall
		/// collections.
		/// </summary>
		public double[] Data {get;set;}

		// constructor

		public Trace()
		{
		}
	};


	// class BackEndMessage
	//
	// ties all the interaction items together

	public class BackEndMessage
	{
		public TokenOption Token {get; set;}
		public Status Status {get; set;}
		public Property[] Properties;
		public Overall Overall {get; set;}
		public Trace TimeWave {get; set;}
		public Trace Spectrum {get; set;}

		public BackEndMessage()
		{
			// The name comes from casting the index back to PropertyOption, so names and
			// Property(option) lookups line up only while the enum values run 0, 1, 2 and on
			// without gaps.
			Properties=new Property[Enum.GetValues(typeof(PropertyOption)).Length];
			for(int index=0; index < Properties.Length; index++)
			{
				Properties[index]=new Property { Name=((PropertyOption) index).ToString() };
			}
			// All parts exist on a fresh message, although both Trace Data arrays are still null.
			Status=new Status();
			Overall=new Overall();
			TimeWave=new Trace();
			Spectrum=new Trace();
		}

		public Property Property(PropertyOption propertyOption)
		{
			return Properties[(int)propertyOption];
		}
	};

	// class BackEnd
	//
	//

	public class BackEnd
	{
		// singleton instance

		private static BackEnd _instance;

		public static BackEnd Instance
		{
			get 
			{
				// Created on first access; later reads return that same instance.
				if(_instance == null)
				{
					_instance = new BackEnd();
				}

				return _instance;
			}
		}


		// BackEndMessage member

		private BackEndMessage BackEndMessage {get; set;}

		public PropertySet Properties;

		// device collector link (for now)

		private Device Device {get; set;}

		public BackEnd()
		{
			Device=new Device();
			BackEndMessage=new BackEndMessage();
		}

    public BackEndMessage NewMessage
    {
      get
      {
		return BackEndMessage;
      }
    }

		public BackEndMessage Portal
		{
			get { return PortalGet(); }
			set { PortalSet(value); }
		}

		public BackEndMessage PortalGet()
		{
			return BackEndMessage;
		}

		public void PortalSet(BackEndMessage message)
		{
			// Stored before connecting, so Portal returns this message even when the steps below
			// fail.
			BackEndMessage=message;

			// connect over Wi-Fi when not connected

			if(!Device.Connected && !Device.Connect(false, ""))
			{
				// Failure is reported through the message, not an exception; Overall and trace
				// data keep their earlier contents.
				message.Status.OperatingState=Status.OperatingStateOption.Fatal;
				message.Status.Text="The device could not be reached";
				return;
			}

			// Request copies each selection's Integer once, so later property edits do not affect
			// this collection.
			Request request=new Request(message);
			Device.Collect(request);

			if(Device.TimedOut)
			{
				message.Status.OperatingState=Status.OperatingStateOption.Fatal;
				message.Status.Text="The collection timed out";
				return;
			}

			// results

			if(request.Collection == CollectionOption.Overall)
			{
				// Overall collections replace the whole Overall object; any other collection type
				// fills both trace arrays instead.
				message.Overall=Device.Overall;
			}
			else
			{
				message.TimeWave.Data=Device.TimeWave;
				message.Spectrum.Data=Device.Spectrum;
			}
			// Reached only when connection and collection both succeeded.
			message.Status.OperatingState=Status.OperatingStateOption.Complete;
		}

	}; // class BackEnd


	// class Request
	//
	// just like a property set but different
	//
	public class Request
	{
		// collection related

		public CollectionOption Collection {get;set;}

		// trace mode related

		public TraceModeOption TraceMode {get; set;}
		public TraceDurationOption TraceDuration {get;set;}
		public TraceMeasTypeOption TraceMeasType {get;set;}
		public TraceFullScaleOption TraceFullScale {get;set;}
		public TraceEndFreqOption TraceEndFreq {get; set;}
		public TraceLinesOption TraceLines {get; set;}
		public TraceAverageTypeOption TraceAverageType {get; set;}
		public TraceAverageCountOption TraceAverageCount {get; set;}
		public TraceWindowOption TraceWindow {get; set;}

		// overall mode related

		public OverallFullScaleOption OverallFullScale {get; set;}
		public OverallDurationOption OverallDuration {get; set;}
		public OverallEnveloperOption OverallEnveloper {get; set;}
		public OverallSingleMeasSelectOption OverallSingleMeasSelect {get; set;}
		public OverallSingleMeasTypeOption OverallSingleMeasType {get; set;}

		public Request(BackEndMessage message)
		{
			Initialise(message);
		}

		/// <summary>
		/// Each field is one property's Integer cast to an enum; unparsable text becomes 0 and enum
		/// casts do no range check, so Text "99" yields an unnamed enum value rather than an error.
		/// </summary>
		public void Initialise(BackEndMessage message)
		{
			// collection

			Collection = (CollectionOption) message.Property(PropertyOption.CollectionSelection).Integer;

			// trace mode

			TraceMode = (TraceModeOption) message.Property(PropertyOption.ModeSelection).Integer;
			TraceDuration = (TraceDurationOption) message.Property(PropertyOption.DurationTraceSelection).Integer;
			TraceMeasType = (TraceMeasTypeOption) message.Property(PropertyOption.MeasTypeSelection).Integer;
			TraceFullScale = (TraceFullScaleOption) message.Property(PropertyOption.FullScaleTraceSelection).Integer;
			TraceEndFreq = (TraceEndFreqOption) message.Property(PropertyOption.EndFreqSelection).Integer;
			TraceLines = (TraceLinesOption) message.Property(PropertyOption.LinesSelection).Integer;
			TraceAverageType = (TraceAverageTypeOption) message.Property(PropertyOption.AverageTypeSelection).Integer;
			TraceAverageCount = (TraceAverageCountOption) message.Property(PropertyOption.AverageCountSelection).Integer;
			TraceWindow = (TraceWindowOption) message.Property(PropertyOption.WindowSelection).Integer;

			// overall

			OverallFullScale=(OverallFullScaleOption) message.Property(PropertyOption.FullScaleOverallSelection).Integer;
			OverallDuration=(OverallDurationOption) message.Property(PropertyOption.DurationOverallSelection).Integer;
			OverallEnveloper=(OverallEnveloperOption) message.Property(PropertyOption.EnveloperOverallSelection).Integer;
			// The checkbox is read through Integer too, so "True" would read as 0.
			OverallSingleMeasSelect=(OverallSingleMeasSelectOption) message.Property(PropertyOption.SingleMeasCheckBox).Integer;
			OverallSingleMeasType=(OverallSingleMeasTypeOption) message.Property(PropertyOption.SingleMeasTypeSelection).Integer;
		}
	}; // class Request
}
