using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

namespace CVABackEnd
{
	// class DeviceLinkBase

	public class DeviceLinkBase
	{
		public LinkType Type { get;set; }
		public string[] ConnectionProperties { get; set; }

		public DeviceLinkBase(string connectionProperties)
		{
			// parse and store connection properties

			ConnectionProperties=connectionProperties.Split(',');
		}

		public virtual int Connect()
		{
			// Base links do nothing and report 0; subclasses return 1 from Connect on success.
			return 0;
		}

		public virtual int Disconnect()
		{
			return 0;
		}

		public virtual int Read(byte[] buffer, int offset, int count)
		{
			return 0;
		}

		public virtual int Write(byte[] buffer, int offset, int count)
		{
			return 0;
		}

		public int Write(string message)
		{
			byte[] bytes=Tools.StringToBytes(message);

			return Write(bytes, 0, bytes.Length);
		}

		public string Read()
		{
			byte[] bytes=new byte[10000];

			// Count 0 asks the link for everything queued, and the buffer caps this at 10000
			// bytes.
			int count = Read(bytes, 0, 0);

			if(count==0)
				return "";
			else
				return Tools.BytesToString(bytes,count);

		}
	}

	// class DeviceLinkSerial

	public class DeviceLinkSerial : DeviceLinkBase
	{
		private SerialPort Port = new SerialPort();

		public DeviceLinkSerial(string connectionProperties) : base(connectionProperties) 
		{
			this.Type=LinkType.Serial;
		}

		public override int Connect()
		{
			int result = 0;

			// Fixed 8 data bits, no parity and one stop bit; only name, baud and handshake come
			// from the properties.
			this.Port = new System.IO.Ports.SerialPort
			(   
				ConnectionProperties[0], 
				Int32.Parse(ConnectionProperties[1]), 
				System.IO.Ports.Parity.None, 
				8,
				System.IO.Ports.StopBits.One
			);

			this.Port.ReadBufferSize = 1000000;
			this.Port.DtrEnable=true;

			// Any third field other than the exact text "RTS/CTS" leaves handshaking off, and a
			// missing third field throws here.
			if(ConnectionProperties[2]=="RTS/CTS")
			{
				this.Port.Handshake=Handshake.RequestToSend;
			}

			try
			{
				// Open failures are swallowed; callers see only the 0 result.
				this.Port.Open();
				result=1;
			}
			catch 
			{}

			return result;
		}

		public override int Disconnect()
		{
			this.Port.Close();

			return 0;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// if count = 0 return as much as we have in queue, as far as the buffer holds
			//
			// else if count > queue length then return nothing
			//

			if( count == 0 )
				count = Math.Min(this.Port.BytesToRead, buffer.Length - offset);
		    else if (this.Port.BytesToRead < count) 
				return 0;

			return Port.Read(buffer, offset, count);
			
		}

		public override int Write(byte[] buffer, int offset, int count)
		{
			try
			{
				this.Port.Write(buffer, offset, count);
				return count;
			}
			catch {}
			// Returns the count written, or 0 when the write failed.
			return 0;
		}
	}

	// class DeviceLinkTCP
	//
	// uses the device link
	// which just happens to be compatable with Serial

	public class DeviceLinkTCP : DeviceLinkBase
	{
		private Socket Port;

		private static string RN171Welcome = "*Hello*";
		private byte[] WelcomeBuffer = new byte[RN171Welcome.Length];

		public DeviceLinkTCP(string connectionProperties) : base(connectionProperties) 
		{
			this.Type=LinkType.TCP;
		}

		public override int Connect()
		{
			int result=0;

			this.Port=new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// Linger on with zero timeout makes Close reset the connection at once instead of
			// draining unsent data.
			this.Port.LingerState=new LingerOption(true, 0);

			try
			{
				// connect

				this.Port.Connect(IPAddress.Parse(ConnectionProperties[0]), Int32.Parse(ConnectionProperties[1]));

				// first we need to clear out the Welcome message, eg '*Hello*'

				Port.Receive(WelcomeBuffer);

				// From here Receive returns at once; with no data it throws, which Read turns into
				// 0.
				this.Port.Blocking=false;

				result=1;
			}
			catch
			{
				this.Port.Close();
			}

			return result;
		}

		public override int Disconnect()
		{
			this.Port.Close();

			return 0;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			try
			{
				// if count = 0 return as much as we have in queue, as far as the buffer holds, as the
				// serial link does
				if (count == 0)
					count = Math.Min(Port.Available, buffer.Length - offset);
				return Port.Receive(buffer, offset, count, System.Net.Sockets.SocketFlags.None);
			}
			catch
			{
				return 0;
			}
		}

		public override int Write(byte[] buffer, int offset, int count)
		{
			int total = 0;

			try
			{
				// Send may accept fewer bytes than asked, so this loops until the whole count has
				// gone.
				do
					total += Port.Send(buffer, offset + total, count - total,  System.Net.Sockets.SocketFlags.None);
				while(total < count);
			}
			catch {MessageBox.Show("Write threw exception");}
			return total;
		}
	}

	// class DriverException

	public class DriverException : ApplicationException
	{
		public Enumerations.ExceptionEnum Status { get; private set; }

		public DriverException( Enumerations.ExceptionEnum status )
		{
			this.Status = status;
		}

		public DriverException( Enumerations.ExceptionEnum status, string message )
			: base( message )
		{
			this.Status = status;
		}

		public DriverException( Enumerations.ExceptionEnum status, string message, Exception innerException )
			: base( message, innerException )
		{
			this.Status = status;
		}
	}
}
