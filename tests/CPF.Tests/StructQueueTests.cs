/*
 * Checks the ring queue between drivers and the main loop: first-in first-out order, wrapping at
 * the buffer's end, overflow, the empty-queue error, and concurrent enqueue against dequeue. Each
 * test builds its own queue.
 */
using System;
using System.Text;
using System.Threading;
using CPF;
using Xunit;

namespace CPF.Tests
{
    public class StructQueueTests
    {
        /// <summary>
        /// Makes a BTConsole record whose code identifies it and whose text is stored as UTF-8
        /// bytes.
        /// </summary>
        static StructQueue.qStruct Record(int code, string text)
        {
            return new StructQueue.qStruct
            {
                qRecordType = StructQueue.QRecordType.BTConsole,
                returnCode = code,
                byteArray = Encoding.UTF8.GetBytes(text)
            };
        }

        [Fact]
        public void RecordsComeOutInTheOrderTheyWentIn()
        {
            StructQueue queue = new StructQueue();
            queue.Enqueue(Record(1, "first"));
            queue.Enqueue(Record(2, "second"));

            Assert.Equal(2, queue.Count);
            StructQueue.qStruct first = queue.Dequeue();
            Assert.Equal(1, first.returnCode);
            Assert.Equal("first", Encoding.UTF8.GetString(first.byteArray, 0, 5));
            Assert.Equal(2, queue.Dequeue().returnCode);
            Assert.Equal(0, queue.Count);
        }

        [Fact]
        public void HeadAndTailWrapPastTheLastSlot()
        {
            StructQueue queue = new StructQueue();
            // 8190 paired enqueues and dequeues leave head and tail at slot 8190. With 8192 slots,
            // the next five records land in slots 8190, 8191, 0, 1 and 2.
            for (int i = 0; i < 8190; i++)
            {
                queue.Enqueue(Record(i, "x"));
                queue.Dequeue();
            }
            for (int i = 0; i < 5; i++)
                queue.Enqueue(Record(100 + i, "wrap"));

            for (int i = 0; i < 5; i++)
                Assert.Equal(100 + i, queue.Dequeue().returnCode);
            Assert.Equal(0, queue.Count);
        }

        [Fact]
        public void AFullQueueRecordsTheLossInPlaceOfItsOldestRecord()
        {
            TestHost.Init();
            StructQueue queue = new StructQueue();
            // Enqueues 8193 records, codes 0 to 8192, which is one more than fits.
            for (int i = 0; i <= 8192; i++)
                queue.Enqueue(Record(i, "x"));

            Assert.Equal(8192, queue.Count);
            // Record 0, the oldest, is gone and the count has stayed at 8192.
            Assert.Equal(1, queue.Dequeue().returnCode);
            StructQueue.qStruct last = queue.Dequeue();
            while (queue.Count > 0)
                last = queue.Dequeue();
            Assert.Equal(StructQueue.QRecordType.StructQueue, last.qRecordType);
            Assert.StartsWith("Enqueue Error: Queue full", Encoding.UTF8.GetString(last.byteArray));
        }

        [Fact]
        public void DequeueOfAnEmptyQueueThrows()
        {
            StructQueue queue = new StructQueue();
            Assert.Throws<InvalidOperationException>(() => queue.Dequeue());
        }
        [Fact]
        public void DriversEnqueuingTogetherWhileTheMainLoopDequeuesLoseNoRecord()
        {
            StructQueue queue = new StructQueue();
            const int perDriver = 50000;
            Thread[] drivers = new Thread[4];
            // The barrier releases four drivers and the main thread together, so enqueues and
            // dequeues overlap from the start.
            Barrier start = new Barrier(drivers.Length + 1);
            for (int d = 0; d < drivers.Length; d++)
            {
                // Driver d sends ids d*50000+1 to (d+1)*50000, so driver 3 sends 150001 to 200000
                // and no id is repeated.
                int first = d * perDriver + 1;
                drivers[d] = new Thread(() =>
                {
                    StructQueue.qStruct record = Record(0, "line");
                    record.qRecordType = StructQueue.QRecordType.FileSent;
                    start.SignalAndWait();
                    for (int i = 0; i < perDriver; i++)
                    {
                        // Pausing above 4000 keeps the queue short of 8192, so a loss can only
                        // come from a race.
                        while (queue.Count > 4000)
                            Thread.Yield();
                        record.returnCode = first + i;
                        queue.Enqueue(record);
                    }
                });
            }
            // Slot 0 stays unused because ids start at 1.
            int[] seen = new int[drivers.Length * perDriver + 1];
            foreach (Thread driver in drivers)
                driver.Start();
            start.SignalAndWait();
            bool running = true;
            while (running || queue.Count > 0)
            {
                // Liveness is read before draining, so one full drain still runs after the last
                // driver ends.
                running = Array.Exists(drivers, driver => driver.IsAlive);
                while (queue.Count > 0)
                {
                    StructQueue.qStruct record = queue.Dequeue();
                    // Counting only FileSent ignores any other record the queue adds.
                    if (record.qRecordType == StructQueue.QRecordType.FileSent)
                        seen[record.returnCode]++;
                }
            }

            Assert.Equal(0, queue.Count);
            // A count of zero means a lost record and two means a duplicate.
            for (int id = 1; id < seen.Length; id++)
                Assert.True(seen[id] == 1, "record " + id + " came out " + seen[id] + " times");
        }
    }
}
