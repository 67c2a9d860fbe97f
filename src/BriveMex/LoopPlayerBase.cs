/*
 * Drives a named loop player over JSON-RPC. Each method sends one request with a fresh id and no
 * reply handler through TcpConnection. LoopPlayerName, FileName and Mode must be set beforehand,
 * since the requests carry them.
 */
using BriveMex.JRPC;
using WelteMex.Connection;
using System;

namespace BriveMex
{
    public class LoopPlayerBase
    {
        public string LoopPlayerName { get; set; }
        public string FileName { get; set; }
        public string Mode { get; set; }

        public void StartPlayer(int output, bool loop, int seekStartSeconds) 
        {
            var id = JrpcHelpers.NewId();

            // StartTime is the local time of day in seconds plus 2, so playback is scheduled two
            // seconds ahead. At 10:00:00 it is 36002.
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "LoopPlayer.Start", 
                new { Files = new[] { new {f1 = this.FileName,f2 = this.Mode,f3 = output} }, Name = this.LoopPlayerName, StartTime = (DateTime.Now.TimeOfDay.TotalSeconds + 2),Loop = loop, SeekStart = seekStartSeconds, NoDuck = true}));

        }
        public void StopPlayer(int output)
        {
            var id = JrpcHelpers.NewId();

            // The output argument is sent as TruncatePlayracks, and forceImmediate is always true.
            // Cancel sends the same payload under LoopPlayer.Cancel.
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "LoopPlayer.Stop",
                new { Name = this.LoopPlayerName,TruncatePlayracks=output, forceImmediate = true}));
        }

        public void CancelPlayer(int output)
        {
            var id = JrpcHelpers.NewId();

            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "LoopPlayer.Cancel",
                new { Name = this.LoopPlayerName, TruncatePlayracks = output, forceImmediate = true }));
        }
    }
}
