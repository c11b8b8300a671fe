using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using DesktopDemo;
using DesktopDemo.Server.Settings;
using DesktopDemo.Settings;
using Xunit;

namespace DesktopDemoTests
{
    public class AudioTests
    {
        // 16-bit samples 7, 12, 17, ... (unique for 65536 samples), as little-endian bytes.
        static byte[] Pattern(int samples)
        {
            byte[] bytes = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
                BitConverter.GetBytes((short)(i * 5 + 7)).CopyTo(bytes, i * 2);
            return bytes;
        }

        static int IndexOf(byte[] data, byte[] part)
        {
            for (int i = 0; i + part.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < part.Length && data[i + j] == part[j])
                    j++;
                if (j == part.Length)
                    return i;
            }
            return -1;
        }

        static TcpClient Connect()
        {
            ServerProcess.WaitFor(() => ServerProcess.Listening(5557), 10000);
            TcpClient client = new TcpClient("127.0.0.1", 5557);
            client.ReceiveTimeout = 5000;
            return client;
        }

        static byte[] Read(TcpClient client, int count)
        {
            byte[] bytes = new byte[count];
            for (int done = 0, n; done < count; done += n)
                if ((n = client.GetStream().Read(bytes, done, count - done)) == 0)
                    throw new EndOfStreamException();
            return bytes;
        }

        // One server-to-client piece: int32 byte count, then the PCM bytes.
        static byte[] Piece(TcpClient client)
        {
            return Read(client, BitConverter.ToInt32(Read(client, 4), 0));
        }

        static byte[] Pieces(TcpClient client, int count)
        {
            return Enumerable.Range(0, count).SelectMany(i => Piece(client)).ToArray();
        }

        static string Temp(byte[] content)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void EveryClientReceivesTheRecordedSoundInOrder()
        {
            byte[] sound = Pattern(55000);
            var env = new Dictionary<string, string> { { "WINMM_WAVEIN_FILE", Temp(sound) } };
            using (new ServerProcess("False False True 1 False 1", "", env))
            using (TcpClient first = Connect())
            {
                byte[] early = Pieces(first, 10);
                using (TcpClient second = Connect())
                {
                    byte[] joined = Pieces(second, 10);
                    byte[] all = early.Concat(Pieces(first, 20)).ToArray();
                    int start = IndexOf(sound, all);
                    Assert.True(start >= 0, "the first client's sound is not the file's, in order");
                    int later = IndexOf(sound, joined);
                    Assert.True(later > start, "the second client's sound is not the file's, in order");
                }
            }
        }

        [Fact]
        public void SoundTheClientSendsIsPlayedInOrder()
        {
            string output = Temp(new byte[0]);
            byte[] sound = Pattern(11025);
            var env = new Dictionary<string, string> { { "WINMM_WAVEOUT_FILE", output } };
            using (new ServerProcess("False False True 1 False 1", "", env))
            using (TcpClient client = Connect())
            {
                for (int done = 0; done < sound.Length; done += 1000)
                    client.GetStream().Write(sound, done, Math.Min(1000, sound.Length - done));
                ServerProcess.WaitFor(() => IndexOf(File.ReadAllBytes(output), sound) >= 0, 5000);
            }
        }

        // What Settings -> Save does with Enable Sound and Sound Buffer set so.
        static void Save(ServerMainForm form, bool sound, int buffer)
        {
            SettingsForm dialog = new SettingsForm(form);
            InProcessServer.Field<CheckBox>(dialog, "soundOpt").Checked = sound;
            InProcessServer.Field<TrackBar>(dialog, "tbSoundBuffer").Value = buffer;
            InProcessServer.Click(dialog, "saveConfig_Click");
        }

        // In the test process, where the dialog's controls can be set.
        [Fact]
        public void SavingTheSettingsStopsAndRestartsTheSoundWithTheNewBufferSize()
        {
            VOIPConfiguration configuration = VOIPConfiguration.getInstance();
            bool sound = configuration.soundOpt;
            int buffer = configuration.soundBufferCase;
            string file = File.Exists(".config") ? File.ReadAllText(".config") : null;
            configuration.soundOpt = false;
            ServerMainForm form = new ServerMainForm();
            try
            {
                // Started with Enable Sound off: a Save with it off, then on, starts the sound.
                Save(form, false, 0);
                Save(form, true, 0);
                using (TcpClient client = Connect())
                {
                    Assert.Equal(1024, Piece(client).Length);

                    Save(form, false, 0);
                    int left = 0;
                    while (client.Client.Poll(1000000, SelectMode.SelectRead))
                    {
                        Piece(client);
                        Assert.True(++left < 40, "the sound goes on after Save with Enable Sound off");
                    }

                    Save(form, true, 7);
                    Assert.Equal(8192, Piece(client).Length);
                }

                // After Stop VOIP Server, a Save with it on starts the sound server again, also when
                // a Save had paused it.
                Save(form, false, 0);
                form.stopVOIPServerToolStripMenuItem_Click(null, null);
                Save(form, true, 0);
                using (TcpClient client = Connect())
                    Assert.Equal(1024, Piece(client).Length);
            }
            finally
            {
                form.stopVOIPServerToolStripMenuItem_Click(null, null);
                form.Dispose();
                configuration.soundOpt = sound;
                configuration.soundBufferCase = buffer;
                if (file == null)
                    File.Delete(".config");
                else
                    File.WriteAllText(".config", file);
                ServerProcess.WaitFor(() => !ServerProcess.Listening(5555) && !ServerProcess.Listening(5556) && !ServerProcess.Listening(5557), 10000);
            }
        }
    }
}
