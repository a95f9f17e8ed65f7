using System;
using System.Collections;

namespace fi.zenleren
{
	/// <summary>
	/// FIFO of strings guarded by one lock.
	/// </summary>
	internal class SyncQueue
	{
		private Queue m_Queue = new Queue();
		private object queueLock = new object();

		public SyncQueue()
		{
		}

		public int Count
		{
			get { return m_Queue.Count; }
		}

		public string Dequeue()
		{
			string result = "";

			// The count is checked inside the lock, so no other thread can empty the queue between
			// the check and the Dequeue. "" is returned when the queue is empty.
			lock (queueLock)
			{
				if (m_Queue.Count > 0)
				{
					result = (string)m_Queue.Dequeue();
				}
			}
			return result;
		}

		public void Enqueue(string QueueObject)
		{			
			lock (queueLock)
			{
				try
				{
					m_Queue.Enqueue(QueueObject);
				}
				catch (Exception)
				{			
				}
			}
		}

		public void Clear()
		{
			
			lock (queueLock)
			{
				try
				{
					m_Queue.Clear();
				}
				catch (Exception)
				{	
				}
			}			
		}
	}
}
