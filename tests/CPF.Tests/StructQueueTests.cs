using System;
using System.Text;
using CPF;
using Xunit;

namespace CPF.Tests
{
    public class StructQueueTests
    {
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
        public void DequeueOfAnEmptyQueueThrows()
        {
            StructQueue queue = new StructQueue();
            Assert.Throws<InvalidOperationException>(() => queue.Dequeue());
        }
    }
}
