/*
 * Checks RabbitMQClient against a live broker, with a fresh queue name for each test instance. One
 * test sends a Result and reads it back. The other registers a handler that returns false once, so
 * the message is delivered again, and then checks that Stop ends consumption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace SVNLib.Tests
{
    public class RabbitMQClientTests
    {
        private readonly string key = "q" + Guid.NewGuid().ToString("N");

        public RabbitMQClientTests()
        {
            TestSetup.Init();
        }

        [Fact]
        public void SentResultIsGotBack()
        {
            RabbitMQClient.Send(key, new Result { StatusCode = 4, Message = "发布完成：Web" });

            // Drain is expected to return the messages waiting on the queue, here exactly one.
            Result got = TestSetup.Drain(key).Single();
            Assert.Equal(4, got.StatusCode);
            Assert.Equal("发布完成：Web", got.Message);
        }

        [Fact]
        public void RejectedMessageIsRedeliveredAndStopCloses()
        {
            var seen = new List<string>();
            var done = new ManualResetEventSlim();
            RabbitMQClient.Receive<Result>(key, r =>
            {
                lock (seen) seen.Add(r.Message);
                // The first delivery returns false, which leads to redelivery. The second returns
                // true and releases the wait.
                if (seen.Count < 2) return false;
                done.Set();
                return true;
            });
            RabbitMQClient.Send(key, new Result { StatusCode = 2, Message = "again" });

            Assert.True(done.Wait(10000));
            Assert.Equal(new[] { "again", "again" }, seen);

            // After Stop, a message sent later must not reach the handler, so the count stays at
            // two. The sleeps give a delivery time to arrive if it were going to.
            RabbitMQClient.Stop();
            Thread.Sleep(500);
            RabbitMQClient.Send(key, new Result { StatusCode = 2, Message = "after stop" });
            Thread.Sleep(500);
            Assert.Equal(2, seen.Count);
        }
    }
}
