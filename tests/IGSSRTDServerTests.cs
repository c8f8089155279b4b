/*
 * Each test gets a fresh instance and so a fresh server and temporary file. The constructor writes
 * the file, points IGSSDB at it, and starts the server with this object as callback. UpdateNotify
 * only sets an event, which UpdateArrives waits on. Dispose terminates the server unless the test
 * already did, then deletes the file.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace IGSSExcelRTD.Tests
{
    /**
     * @class IGSSRTDServerTests
     * 
     * Drives IGSSRTDServer as Excel does, with values in a temporary IGSSDB file. One class, since
     * the tests share the environment variable.
     */
    public class IGSSRTDServerTests : IRTDUpdateEvent, IDisposable
    {
        private readonly string m_strPath = Path.GetTempFileName();
        private readonly AutoResetEvent m_evUpdate = new AutoResetEvent(false);
        private readonly IGSSRTDServer m_server = new IGSSRTDServer();
        /// <summary>
        /// ConnectData writes this flag back through its ref parameter.
        /// </summary>
        private bool m_bGetNewValues;
        /// <summary>
        /// This is set by a test that calls ServerTerminate itself, so Dispose does not terminate
        /// twice.
        /// </summary>
        private bool m_bTerminated;

        public IGSSRTDServerTests()
        {
            File.WriteAllText(m_strPath, "Tank1!level=42.5\n");
            Environment.SetEnvironmentVariable("IGSSDB", m_strPath);
            m_server.ServerStart(this);
        }

        void IRTDUpdateEvent.UpdateNotify()
        {
            m_evUpdate.Set();
        }

        public void Dispose()
        {
            if (!m_bTerminated)
            {
                m_server.ServerTerminate();
            }
            File.Delete(m_strPath);
        }

        private object Connect(int nTopicID, params string[] strings)
        {
            // The string array is held as an Array so it can be passed by ref.
            Array topic = strings;
            return m_server.ConnectData(nTopicID, ref topic, ref m_bGetNewValues);
        }

        private object[,] Refresh(out int nTopicCount)
        {
            nTopicCount = 0;
            return (object[,])m_server.RefreshData(ref nTopicCount);
        }

        private bool UpdateArrives(int nMilliseconds)
        {
            // Reset discards a notification from an earlier tick, so only one arriving during this
            // wait counts.
            m_evUpdate.Reset();
            return m_evUpdate.WaitOne(nMilliseconds);
        }

        [Fact]
        public void ConnectDataReturnsTheValueAndAsksForNewValues()
        {
            Assert.Equal("42.5", Connect(1, "Tank1", "Level"));
            Assert.True(m_bGetNewValues);
        }

        [Fact]
        public void TimerRereadsAndRefreshDataHandsOnTheNewValue()
        {
            Connect(7, "Tank1", "Level");
            // The lower-case atom in the file is what a "Level" topic is expected to read.
            File.WriteAllText(m_strPath, "Tank1!level=50\n");

            Assert.True(UpdateArrives(5000));
            object[,] data = Refresh(out int nTopicCount);
            Assert.Equal(1, nTopicCount);
            // The cell holds the topic id given to ConnectData, not a position, and the value
            // comes back as text.
            Assert.Equal(7, data[0, 0]);
            Assert.Equal("50", data[1, 0]);
        }

        [Fact]
        public void DisconnectDataStopsTheTimerAndConnectDataStartsItAgain()
        {
            Connect(1, "Tank1", "Level");
            m_server.DisconnectData(1);

            Refresh(out int nTopicCount);
            Assert.Equal(0, nTopicCount);
            // With no topics left, no notification should arrive within three seconds; a new
            // ConnectData must bring them back.
            Assert.False(UpdateArrives(3000));
            Connect(2, "Tank1", "Level");
            Assert.True(UpdateArrives(5000));
        }

        [Fact]
        public void HeartbeatAnswersAndServerTerminateEndsTheUpdates()
        {
            Assert.Equal(1, m_server.Heartbeat());
            Connect(1, "Tank1", "Level");
            m_server.ServerTerminate();
            m_bTerminated = true;

            Assert.False(UpdateArrives(3000));
        }

        [Fact]
        public void TopicsOfOnePairStayApartAndErrorsShowAsText()
        {
            Assert.Equal("42.5", Connect(1, "Tank1", "Level"));
            // Both casings read the same line, yet disconnecting topic 1 leaves topic 2 listed, so
            // topics are kept per id.
            Assert.Equal("42.5", Connect(2, "Tank1", "LEVEL"));
            m_server.DisconnectData(1);
            object[,] data = Refresh(out int nTopicCount);
            Assert.Equal(1, nTopicCount);
            Assert.Equal(2, data[0, 0]);

            // A failed read returns text naming the lower-cased pair, and a topic without an atom
            // returns a fixed message.
            Assert.Equal("Error updating Tank1!nosuch", Connect(3, "Tank1", "NoSuch"));
            Assert.Equal("ERROR IN VALUE", Connect(4, "Tank1"));
        }
    }
}
