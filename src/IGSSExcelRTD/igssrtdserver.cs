/*
 * Serves live values from an IGSSonline database to Excel as a COM real-time data server. Excel
 * calls ServerStart first to hand over its callback and start a 2-second timer. ConnectData then
 * registers each topic in a table keyed by topic ID, using its first two strings as object and
 * attribute, and reads the value at once. Each timer tick re-reads every topic under the table's
 * lock and only signals Excel, which then pulls the topic IDs and values through RefreshData.
 * DisconnectData drops topics and stops the timer once none remain, and ServerTerminate stops it
 * for good.
 */
using System;
using System.Collections;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;


namespace IGSSExcelRTD
{
    /**
     * @class IGSSRTDServer
     * 
     * An IGSS RTD Server.
     * @see http://msdn.microsoft.com/library/default.asp?url=/library/en-us/dnexcl2k2/html/odc_xl2002_ta/HTML/odc_xl2002_ta.asp
     */
    [ProgId("IGSS.RTD")]
    [ComVisible(true)]
    public class IGSSRTDServer : Excel.IRtdServer
    {
        /// <summary>
        /// Set by ServerStart and cleared by ServerTerminate; while it is null, ticks update values
        /// but notify no one.
        /// </summary>
        private Excel.IRTDUpdateEvent m_xlRTDUpdate;
        /// <summary>
        /// Created only in ServerStart, yet ConnectData, DisconnectData and ServerTerminate all use
        /// it, so ServerStart must run before them.
        /// </summary>
        private System.Timers.Timer m_tmrTimer;
        /// <summary>
        /// Maps each topic ID (boxed int) to its RTDData; guarded by its SyncRoot.
        /// </summary>
        private System.Collections.Hashtable m_colRTDData = new Hashtable();
        /// <summary>
        /// One database object, shared by reference with every RTDData.
        /// </summary>
        public IGSSonline.IGSSDBClass m_db = new IGSSonline.IGSSDBClass();

        private class RTDData
        {
            /// <summary>
            /// -1 marks an entry not yet bound to a topic; RefreshData skips such entries.
            /// </summary>
            public int m_nTopicID = -1;
            public string m_strObjName;
            public string m_strAtomName;
            public object m_value;
            private IGSSonline.IGSSDBClass m_db;

            public RTDData(ref IGSSonline.IGSSDBClass db, string strObjName,
                string strAtomName)
            {
                m_strObjName = strObjName;
                m_strAtomName = strAtomName;
                m_value = 0;
                m_db = db;
            }

            public void Update()
            {
                try
                {
                    // The address joins the object and attribute with "!", e.g. "Tank1" and
                    // "level" read "Tank1!level".
                    m_value = m_db.ReadDB(m_strObjName + "!" + m_strAtomName);
                }
                catch
                {
                    // A failed read stores this text as the value, so Update never throws and the
                    // cell shows the message.
                    m_value = "Error updating " + m_strObjName + "!" + m_strAtomName;
                }
            }
        } // End RTDData

        #region IRtdServer Members

        public void ServerTerminate()
        {
            m_xlRTDUpdate = null;
            if (m_tmrTimer.Enabled)
            {
                m_tmrTimer.Stop();
            }
            m_tmrTimer = null;
        }

        public int Heartbeat()
        {
            return 1;
        }

        public void DisconnectData(int TopicID)
        {
            RTDData rtd;
            // Keys are collected first and removed afterwards because a Hashtable cannot be
            // changed while it is being enumerated.
            ArrayList keysToRemove = new ArrayList();

            lock (m_colRTDData.SyncRoot)
            {
                foreach (System.Collections.DictionaryEntry topic in m_colRTDData)
                {
                    rtd = (RTDData)topic.Value;
                    if (rtd.m_nTopicID == TopicID)
                    {
                        // The key is the topic ID, the same form ConnectData uses when adding the
                        // entry.
                        keysToRemove.Add(topic.Key);
                    }
                }

                foreach (object key in keysToRemove)
                {
                    m_colRTDData.Remove(key);
                }
            }

            // With no topics left the timer idles; the next ConnectData restarts it.
            if (m_colRTDData.Count == 0 && m_tmrTimer.Enabled)
            {
                m_tmrTimer.Stop();
            }
        }

        public Array RefreshData(ref int TopicCount)
        {
            object[,] outputData;
            int index = 0;
            RTDData rtd;

            // Columns hold topics: row 0 the topic ID, row 1 the value. With three bound entries,
            // TopicCount becomes 3. Unbound entries leave trailing columns null.
            outputData = new object[2, m_colRTDData.Count];
            foreach (System.Collections.DictionaryEntry topic in m_colRTDData)
            {
                rtd = (RTDData)topic.Value;
                if (rtd.m_nTopicID != -1)
                {
                    outputData[0, index] = rtd.m_nTopicID;
                    outputData[1, index] = rtd.m_value;
                    index++;
                }
            }
            TopicCount = index;

            return outputData;
        }

        public int ServerStart(Excel.IRTDUpdateEvent CallbackObject)
        {
            m_xlRTDUpdate = CallbackObject;
            // Interval in milliseconds; AutoReset makes it fire every 2 seconds.
            m_tmrTimer = new System.Timers.Timer(2000);
            m_tmrTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.m_tmrTimer_Elapsed);
            m_tmrTimer.AutoReset = true;
            m_tmrTimer.Enabled = true;

            return 1;
        }

        public object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues)
        {
            string strObject, strAtomName;

            // Restarts a timer that DisconnectData stopped when the table emptied.
            if (!m_tmrTimer.Enabled)
            {
                m_tmrTimer.Start();
            }

            GetNewValues = true;
            RTDData rtd;
            object value;

            try
            {
                // A topic with fewer than two strings throws here and gets the error text below,
                // and no entry is added.
                strObject = Strings.GetValue(0).ToString();
                // The attribute name is lower-cased, while the object name stays case-sensitive.
                strAtomName = Strings.GetValue(1).ToString().ToLower();
                // Each topic has its own entry, so cells showing the same pair are all refreshed.
                lock (m_colRTDData.SyncRoot)
                {
                    if (m_colRTDData.ContainsKey(TopicID))
                    {
                        rtd = (RTDData)m_colRTDData[TopicID];
                    }
                    else
                    {
                        rtd = new RTDData(ref m_db, strObject, strAtomName);
                        m_colRTDData.Add(TopicID, rtd);
                    }
                    // Only a newly created entry still holds -1, so this binds it to its topic.
                    if (rtd.m_nTopicID == -1)
                        rtd.m_nTopicID = TopicID;
                    // Reads at once so the cell gets a value before the first tick.
                    rtd.Update();
                    value = rtd.m_value;
                }
            }
            catch (Exception)
            {
                value = "ERROR IN VALUE";
            }

            return value;
        }
        #endregion

        /**
         * @fn private void m_tmrTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
         * @brief Update values and notify Excel.
         * @param object sender. Not used.
         * @param System.Timers.ElapsedEventArgs e. The elapsed event.
         * @see RTDData
         * @see ConnectData
         */
        private void m_tmrTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            RTDData rtd;

            // Runs on a timer thread, so it holds the table's lock against Excel's calls and
            // overlapping ticks.
            lock (m_colRTDData.SyncRoot)
            {
                foreach (System.Collections.DictionaryEntry topic in m_colRTDData)
                {
                    rtd = (RTDData)topic.Value;
                    rtd.Update();
                }
            }

            // Only signals Excel; Excel then calls RefreshData to collect the values. A tick
            // queued before ServerTerminate finds no callback.
            m_xlRTDUpdate?.UpdateNotify();
        }
    }
}
