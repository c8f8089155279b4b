/*
 * Run starts the server with this object as its callback and only then connects topics. It
 * disconnects every topic id and terminates the server once Enter is read. Between those steps,
 * the server's timer may call UpdateNotify, which pulls the changed values and prints them.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace IGSSExcelRTD.Example
{
    /**
     * @class Program
     * 
     * Plays Excel's part: subscribes the Object Atom pairs of its arguments to IGSSRTDServer with
     * topic ids 1, 2, ... and prints the values it hands on until Enter is pressed.
     */
    public class Program : IRTDUpdateEvent
    {
        private IGSSRTDServer m_server = new IGSSRTDServer();

        public static void Main(string[] args)
        {
            new Program().Run(args);
        }

        private void Run(string[] args)
        {
            // Arguments are taken in pairs, so an odd last argument is dropped; for example, five
            // arguments give two topics.
            int nTopics = args.Length / 2;
            bool bGetNewValues = false;

            m_server.ServerStart(this);
            for (int nTopicID = 1; nTopicID <= nTopics; nTopicID++)
            {
                // Topic n takes args[2n-2] and args[2n-1], so topic 2 is args[2] and args[3].
                Array topic = new string[] { args[2 * nTopicID - 2], args[2 * nTopicID - 1] };
                object value = m_server.ConnectData(nTopicID, ref topic, ref bGetNewValues);
                Console.WriteLine(nTopicID + " " + topic.GetValue(0) + "!" + topic.GetValue(1) + " = " + value);
            }

            Console.ReadLine();
            Console.WriteLine("Heartbeat: " + m_server.Heartbeat());
            for (int nTopicID = 1; nTopicID <= nTopics; nTopicID++)
            {
                m_server.DisconnectData(nTopicID);
            }
            m_server.ServerTerminate();
        }

        void IRTDUpdateEvent.UpdateNotify()
        {
            int nTopicCount = 0;
            // RefreshData sets nTopicCount and returns a two-row array, with topic ids in row 0
            // and values in row 1.
            object[,] data = (object[,])m_server.RefreshData(ref nTopicCount);

            for (int i = 0; i < nTopicCount; i++)
            {
                Console.WriteLine(data[0, i] + " = " + data[1, i]);
            }
        }
    }
}
