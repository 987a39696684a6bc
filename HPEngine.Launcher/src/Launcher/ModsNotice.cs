using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace HPEngine.Launcher;

/// <summary>The guidance lines about mods and save slots, or an empty list when there is nothing to say.</summary>
public static class ModsNotice
{
   /// <summary>
   /// Cursor over a slot file's leading bytes; the readers advance Position only past what they
   /// accepted.
   /// </summary>
   private struct ReaderState
   {
      public byte[] Bytes;
      public int Position;
   }

   /// <summary>The mods a save was taken with. Legacy: saved by a version before 5, which does not record its mods.</summary>
   public sealed record SlotMods(IReadOnlyList<string> Mods, bool Legacy);

   /// <summary>
   /// Reads 7 bits per byte, lowest group first, and stops at the first byte without the high bit,
   /// so 0x96 0x01 gives 22 + 1·128 = 150. It gives up after five bytes, at the end of the data, or
   /// when bits shifted into the sign make the value negative.
   /// </summary>
   private static bool ReadVarint(out int v, ref ReaderState r)
   {
      v = 0;
      for (int shift = 0; shift < 35; shift += 7)
      {
         if (r.Position >= r.Bytes.Length)
         {
            return false;
         }

         byte c = r.Bytes[r.Position++];
         v |= (c & 0x7F) << shift;
         if ((c & 0x80) == 0)
         {
            return v >= 0;
         }
      }

      return false;
   }

   /// <summary>
   /// A varint byte count followed by strict UTF-8. The count is checked against the bytes left
   /// before decoding, so a large length fails instead of reading past the end.
   /// </summary>
   private static bool ReadString(out string s, ref ReaderState r)
   {
      s = null;
      if (!ReadVarint(out int n, ref r) || n > r.Bytes.Length - r.Position)
      {
         return false;
      }

      try
      {
         // Throws on invalid UTF-8, and the exception is an ArgumentException, so a corrupt name
         // fails the slot instead of turning into replacement characters.
         s = new UTF8Encoding(false, true).GetString(r.Bytes, r.Position, n);
      }
      catch (ArgumentException)
      {
         return false;
      }

      r.Position += n;
      return true;
   }

   private static bool ReadInt32(out int v, ref ReaderState r)
   {
      v = 0;
      if (r.Bytes.Length - r.Position < 4)
      {
         return false;
      }

      // Uses the machine's byte order.
      v = BitConverter.ToInt32(r.Bytes, r.Position);
      r.Position += 4;
      return true;
   }

   /// <summary>The mods a save was taken with, read from its first bytes; null when it is not a readable slot save.</summary>
   public static SlotMods ReadSlot(byte[] b)
   {
      ReaderState r = new ReaderState { Bytes = b, Position = 0 };
      if (r.Bytes == null
         || !ReadString(out string magic, ref r) || magic != "HP1SAV"
         || !ReadInt32(out int version, ref r) || version < 1 || version > 5)
      {
         return null;
      }

      if (version < 5)
      {
         return new SlotMods(Array.Empty<string>(), true);
      }

      // The count is capped at 256, so a corrupt header cannot make the list below reserve a huge
      // capacity.
      if (!ReadInt32(out int cap, ref r) || cap < 0 || cap > 256)
      {
         return null;
      }

      List<string> mods = new List<string>(cap);
      for (int i = 0; i < cap; i++)
      {
         if (!ReadString(out string m, ref r))
         {
            return null;
         }

         mods.Add(m);
      }

      return new SlotMods(mods, false);
   }

   /// <summary>Says what each slot's mods mean for the mods that are enabled.</summary>
   public static List<string> Lines(IReadOnlyList<string> enabled, IEnumerable<(int Slot, SlotMods Mods)> slots)
   {
      List<int> other = new List<int>();
      List<int> old = new List<int>();
      // Sorting by slot keeps the numbers in the messages ascending.
      foreach ((int Slot, SlotMods Mods) s in slots.OrderBy(s => s.Slot))
      {
         // Unreadable slots (null) are never mentioned. The match is order-sensitive and ignores
         // case. A legacy slot records no mods, so it is flagged only while at least one mod is
         // enabled.
         if (s.Mods != null
            && (s.Mods.Mods.Count != enabled.Count
               || !s.Mods.Mods.Zip(enabled).All(x => string.Equals(x.First, x.Second, StringComparison.OrdinalIgnoreCase))))
         {
            (s.Mods.Legacy ? old : other).Add(s.Slot);
         }
      }

      List<string> lines = new List<string>();
      if (other.Count > 0)
      {
         lines.Add(other.Count == 1
            ? $"Slot {other[0]} was saved with other mods: loading it restarts its level with the progress you had when you entered it."
            : "Slots " + Numbers(other) + " were saved with other mods: loading them restarts their level with the progress you had when you entered it.");
      }

      if (old.Count > 0)
      {
         lines.Add(old.Count == 1
            ? $"Slot {old[0]} was saved by an older version: it does not load while mods are on."
            : "Slots " + Numbers(old) + " were saved by an older version: they do not load while mods are on.");
      }

      return lines;
   }

   private static string Numbers(List<int> n)
   {
      // For [1, 3, 4] this gives "1, 3 and 4".
      return n.Count == 1 ? n[0].ToString() : string.Join(", ", n.Take(n.Count - 1)) + " and " + n[n.Count - 1];
   }

   /// <summary>What each save slot in the game folder was saved with against the mods that are enabled.</summary>
   public static List<string> Lines(string game, IEnumerable<ModEntry> mods)
   {
      List<(int Slot, SlotMods Mods)> slots = new List<(int, SlotMods)>();
      // Files save0 to save5 are shown to the player as slots 1 to 6.
      for (int slot = 0; slot <= 5; slot++)
      {
         string path = Path.Combine(game, "Save", $"save{slot}.hp1sav");
         if (!File.Exists(path))
         {
            continue;
         }

         // Only the front of the file is needed: magic and version, then the mod list at version 5.
         byte[] head;
         try
         {
            using (FileStream fs = File.OpenRead(path))
            {
               // If a slot's mod list runs past the first 64 KiB, ReadSlot returns null and the
               // slot is silently skipped.
               head = new byte[Math.Min(fs.Length, 65536)];
               fs.ReadExactly(head);
            }
         }
         catch (IOException)
         {
            // Also covers a file removed between the existence check and opening it.
            continue;
         }
         catch (UnauthorizedAccessException)
         {
            continue;
         }

         slots.Add((slot + 1, ReadSlot(head)));
      }

      return Lines(mods.Where(m => m.Enabled).Select(m => m.Name).ToList(), slots);
   }
}
