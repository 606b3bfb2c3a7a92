/*
 * Streams 16-bit stereo PCM to the default waveOut device through a fixed ring of unmanaged
 * buffers, which the device signals through an AutoResetEvent. The constructor opens the device
 * and allocates and prepares every buffer and header. Ecrire waits until the next buffer in turn
 * is free, copies samples into it and queues it, and Terminer waits for all queued buffers.
 * Dispose stops and closes the device, and frees memory and the event only when the device has
 * released them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuizAmstrad.Radio
{
    /// <summary>
    /// Sortie audio stéréo 44100 Hz via winmm.dll (waveOutOpen) en mode événement.
    /// Six buffers de 1764 trames assurent une diffusion continue sans saccade,
    /// y compris au changement de morceau.
    /// </summary>
    internal sealed class SortieAudio : IDisposable
    {
        /// <summary>
        /// Counted in shorts, so each buffer is 7056 bytes and holds 40 ms at 44100 Hz; Ecrire
        /// reads this many values, so callers must pass arrays at least this long.
        /// </summary>
        public const int TailleTampon = 3528; // 1764 trames stéréo

        private const int NombreTampons = 6;
        /// <summary>
        /// Longest wait, in ms, for a buffer to come back before Attendre throws.
        /// </summary>
        private const int DelaiMaxMs = 3000;

        private const int PeripheriqueParDefaut = -1;
        private const int AvecEvenement = 0x00050000;
        /// <summary>
        /// Done bit of the header's Drapeaux field, set by the device once it has finished with a
        /// buffer.
        /// </summary>
        private const int DrapeauTermine = 1;

        /// <summary>
        /// Byte-packed so the layout matches the WAVEFORMATEX structure winmm expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Format
        {
            public short Type; // WAVE_FORMAT_PCM = 1
            public short Voies;
            public int Frequence;
            public int OctetsParSeconde;
            public short TailleBloc;
            public short Bits;
            public short Supplement;
        }

        /// <summary>
        /// Mirrors the WAVEHDR header; its size and the Drapeaux offset depend on pointer size, so
        /// they are queried through Marshal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EnTete
        {
            public IntPtr Donnees;
            public int Taille;
            public int Enregistres;
            public IntPtr Utilisateur;
            public int Drapeaux;
            public int Boucles;
            public IntPtr Suivant;
            public IntPtr Reserve;
        }

        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr sortie, int peripherique,
            ref Format format, IntPtr evenement, IntPtr instance, int options);

        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr sortie, IntPtr enTete, int taille);

        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(IntPtr sortie, IntPtr enTete, int taille);

        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr sortie, IntPtr enTete, int taille);

        [DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr sortie);

        [DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr sortie);

        private readonly AutoResetEvent evenement = new AutoResetEvent(false);
        private readonly IntPtr[] enTetes = new IntPtr[NombreTampons];
        private readonly IntPtr[] tampons = new IntPtr[NombreTampons];
        private readonly bool[] utilise = new bool[NombreTampons];
        private static readonly int TailleEnTete = Marshal.SizeOf(typeof(EnTete));
        /// <summary>
        /// Offset used to read the done flag straight from unmanaged memory, where the device
        /// updates it.
        /// </summary>
        private static readonly int PositionDrapeaux = (int)Marshal.OffsetOf(typeof(EnTete), "Drapeaux");

        private IntPtr sortie;
        private int prochain;

        public SortieAudio()
        {
            // TailleBloc 4 is 2 channels × 2 bytes, so 44100 Hz gives 176400 bytes per second;
            // Supplement stays 0.
            var format = new Format
            {
                Type = 1,
                Voies = 2,
                Bits = 16,
                TailleBloc = 4,
                Frequence = RenduMusique.Frequence,
                OctetsParSeconde = RenduMusique.Frequence * 4,
            };
            try
            {
                // The event's raw handle is given to the device, so evenement must outlive the
                // open device, and Dispose only disposes it after a successful close.
                Verifier(waveOutOpen(out sortie, PeripheriqueParDefaut, ref format,
                    evenement.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, AvecEvenement));
                for (int i = 0; i < NombreTampons; i++)
                {
                    tampons[i] = Marshal.AllocHGlobal(TailleTampon * 2);
                    IntPtr enTete = Marshal.AllocHGlobal(TailleEnTete);
                    var e = new EnTete { Donnees = tampons[i], Taille = TailleTampon * 2 };
                    Marshal.StructureToPtr(e, enTete, false);
                    enTetes[i] = enTete;
                    Verifier(waveOutPrepareHeader(sortie, enTete, TailleEnTete));
                }
            }
            catch
            {
                // Releases whatever was opened or allocated before the failure, then rethrows.
                Dispose();
                throw;
            }
        }

        private static void Verifier(int code)
        {
            if (code != 0)
                throw new IOException("waveOut: " + code);
        }

        /// <summary>
        /// Uses the buffers in turn, and a buffer is reused only after the device marks it done, so
        /// the call blocks while all six are queued.
        /// </summary>
        public void Ecrire(short[] echantillons)
        {
            // During the first six calls nothing is waited for, since no buffer is marked used
            // yet.
            Attendre(prochain);
            Marshal.Copy(echantillons, 0, tampons[prochain], TailleTampon);
            Verifier(waveOutWrite(sortie, enTetes[prochain], TailleEnTete));
            utilise[prochain] = true;
            // E.g. buffer 0 comes after buffer 5.
            prochain = (prochain + 1) % NombreTampons;
        }

        /// <summary>Attend que les buffers en attente soient joués avant de les relâcher.</summary>
        public void Terminer()
        {
            for (int i = 0; i < NombreTampons; i++)
                Attendre(i);
        }

        private void Attendre(int tampon)
        {
            int depart = Environment.TickCount;
            // Unused buffers pass at once, and the flag is re-read after each wake because one
            // event signal can stand for any buffer.
            while (utilise[tampon] &&
                   (Marshal.ReadInt32(enTetes[tampon], PositionDrapeaux) & DrapeauTermine) == 0)
            {
                // L'attente est bornée pour ne pas bloquer si le périphérique ne répond plus.
                evenement.WaitOne(100);
                // Integer subtraction keeps the elapsed time correct across a TickCount wrap; once
                // DelaiMaxMs is passed, an IOException ends the wait.
                if (Environment.TickCount - depart > DelaiMaxMs)
                    throw new IOException("waveOut: timeout");
            }
        }

        public void Dispose()
        {
            bool libere = true;
            if (sortie != IntPtr.Zero)
            {
                // The reset stops playback and returns queued buffers so their headers can be
                // unprepared.
                waveOutReset(sortie);
                foreach (var enTete in enTetes)
                    if (enTete != IntPtr.Zero && waveOutUnprepareHeader(sortie, enTete, TailleEnTete) != 0)
                        libere = false;
                if (waveOutClose(sortie) != 0)
                    libere = false;
                sortie = IntPtr.Zero;
            }
            // If unpreparing or closing failed, the buffers, headers and event stay allocated
            // because the device may still use them.
            if (libere)
                for (int i = 0; i < NombreTampons; i++)
                {
                    Marshal.FreeHGlobal(enTetes[i]);
                    Marshal.FreeHGlobal(tampons[i]);
                    enTetes[i] = tampons[i] = IntPtr.Zero;
                }
            if (libere)
                evenement.Dispose();
        }
    }
}
