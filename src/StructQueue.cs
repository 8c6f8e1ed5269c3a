using System;
using System.Text;

namespace CPF
{
	/// <summary>
	/// Fixed-depth ring buffer whose storage and indices are static, so every instance shares one
	/// queue and constructing another resets it.
	/// </summary>
	public class StructQueue
	{
		public enum QRecordType { Optode = 0, SBE41 = 1, FLBB = 2, CN0254 = 3,
			PTH = 4, InstrumentHandler = 5, BTConsole = 6, EVK7 = 7, IModem = 8,
			StructQueue = 9, WriteLog = 10, PositionReport = 11, MT_MessageArrived = 12, FileReceived = 13, FileSent = 14 } ;

		/// <summary>
		/// Struct that defines queued structure
		/// </summary>
		public struct qStruct
		{
			public QRecordType qRecordType;
			public int errorCode;
			public int returnCode;
			public DateTime timeStamp;
			public Program.CPFStates state;
			public byte[] byteArray;
		}

		private const int qDepth = 8192;
		public const int byteArrayWidth = 512;

		static object StructQueueLock = new object();	// thread synchronization lock

		static qStruct[] queue;	// defines the underlying queue structure as a cyclic queue
		private static qStruct qS = new qStruct();		// used in enqueue error recording
		private static qStruct returnStruct;
		static StringBuilder sbEnqueueErrorMsg = new StringBuilder("Enqueue Error: Queue full");

		static int head;	
		static int tail;	
		static int count;	

		//
		// Create and Initialize queue
		//
		public StructQueue()
		{
			queue = new qStruct[qDepth];

			head = 0;
			tail = 0;
			count = 0;

			// Each slot owns its own byte buffer so Enqueue copies bytes in place instead of
			// keeping the caller's array.
			for(int i = 0; i < qDepth; i++)
				queue[i].byteArray = new byte[byteArrayWidth];
		}

		//
		// Return the number of items waiting in queue
		//
		public int Count
		{
			get
			{
				return count;
			}
		}

		//
		// Clear the queue
		//
		public void Clear() 
		{
			count = 0;
			// Dropping all items by moving tail to head leaves both indices in range, and slot
			// buffers keep their old bytes.
			tail = head;
		}

		//
		// Place new item in queue
		//
		public void Enqueue(qStruct inStruct)  
		{
			lock(StructQueueLock)
			{
				// A full queue drops the incoming record, counts the error and queues a StructQueue
				// record describing it instead, in the place of the oldest record.
				if(count >= qDepth) 
				{
					ErrorHandler.incrEnqueueErrors();
					qS.timeStamp = DateTime.Now;
					qS.state = Program.CPFState;
					if(qS.byteArray == null)
						qS.byteArray = new byte[byteArrayWidth];
					Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
					// The copy length is the message's character count, which matches its UTF-8 byte
					// count only while the text is ASCII.
					Array.Copy(Encoding.UTF8.GetBytes(sbEnqueueErrorMsg.ToString()), 0, qS.byteArray, 0, sbEnqueueErrorMsg.Length);
					qS.qRecordType = QRecordType.StructQueue;
					lock(StructQueueLock)
					{
						Dequeue();
						Program.sQueue.Enqueue(qS);
					}
				} 
				else 
				{
					queue[head].qRecordType = inStruct.qRecordType;
					queue[head].timeStamp = inStruct.timeStamp;
					queue[head].state = inStruct.state;
					queue[head].errorCode = inStruct.errorCode;
					queue[head].returnCode = inStruct.returnCode;
					// The source array must be no longer than byteArrayWidth (512) or the copy throws;
					// shorter input leaves the slot's old trailing bytes.
					Array.Copy(inStruct.byteArray, 0, queue[head].byteArray, 0, inStruct.byteArray.Length);
					// Head wraps to zero after slot 8191.
					head = (head + 1) % qDepth;
					count++;
				}
			}
		}

		//
		// Removes and returns item at the beginning of queue
		//
		public qStruct Dequeue()  
		{
			lock(StructQueueLock)
			{
				if(count == 0)
				{
					throw new InvalidOperationException("Queue is empty"); 
				}

				// The returned struct shares the slot's byte array, so its contents change once that
				// slot is written again.
				returnStruct = queue[tail];

				tail = (tail + 1) % qDepth;
				count--;
				return returnStruct;
			}
		}
  	}  
}
