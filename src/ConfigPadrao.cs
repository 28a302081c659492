namespace Fenviria.Launcher;

using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Default config of the client and its validation.</summary>
/// <remarks>The config.xfs may arrive without keyboard keys (only the joystick), which keeps the character from
/// walking. So the launcher keeps a saved copy of the player's config and restores it before launching. When that
/// copy is missing or has no keys either, it copies the default instead.</remarks>
public static class ConfigPadrao
{
   /// <summary>File that the client reads.</summary>
   public const string Arquivo = "config.xfs";

   /// <summary>Default config shipped next to the client.</summary>
   public const string Padrao = "config.default.xfs";

   /// <summary>Line written in the launch log.</summary>
   public const string SemTeclas = "NO_KEYBOARD_KEYS";

   public const string FalhaConfig = "CHECK config FAIL";
   public const string FalhaResolucao = "CHECK resolution FAIL";

   /// <summary>What matters in a config.xfs: how many keys are bound on the keyboard, if there are movement binds and
   /// the resolution of the video.</summary>
   public sealed record Estado(int TeclasTeclado, bool TemMovimento, int? Largura, int? Altura)
   {
      /// <summary>
      /// Movement binds decide usability; a config with many keys but no walking binds still counts
      /// as without keys.
      /// </summary>
      public bool TemTeclas => TemMovimento;
      public string Resolucao => Largura is { } l && Altura is { } a ? $"{l}x{a}" : "?";
   }

   /// <summary>Config at the informed path, or null when it does not exist or is not readable.</summary>
   public static Estado? Ler(string arquivo)
   {
      try
      {
         return File.Exists(arquivo) ? Ler(File.ReadAllBytes(arquivo)) : null;
      }
      catch (Exception) { return null; }
   }

   /// <summary>Config read from the contents of an XFS, or null when it is not readable.</summary>
   public static Estado? Ler(byte[] xfs)
   {
      Dictionary<string, byte[]> arqs;
      try { arqs = XfsLer(xfs); } catch (Exception) { return null; }

      var visto = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var teclado = 0;
      if (arqs.TryGetValue(@"Root\autoexec.cfg", out var conf))
      {
         foreach (var linha in Encoding.Latin1.GetString(conf).Split('\n'))
         {
            if (!linha.TrimStart().StartsWith("rangebind \"##keyboard\"", StringComparison.OrdinalIgnoreCase))
               continue;
            // The first two quoted values are the device and the bind name, so only the ones after
            // them count as keys.
            var aspas = Regex.Matches(linha, "\"([^\"]*)\"")
                             .Select(m => m.Groups[1].Value)
                             .ToList();
            // A keyboard line with no keys still appears when only the joystick is bound, and must
            // not count toward the total.
            if (aspas.Count <= 2)
               continue; // bind without keys (only the joystick)
            teclado++;
            visto.Add(aspas[1]);
         }
      }

      int? largura = null, altura = null;
      if (arqs.TryGetValue(@"Root\display.cfg", out var displayCfg))
      {
         var texto = Encoding.Latin1.GetString(displayCfg);
         largura = Numero(texto, "screenwidth");
         altura = Numero(texto, "screenheight");
      }

      // Movement is present only when all four binds have at least one key; the count of keyboard
      // lines alone is not enough.
      return new Estado(teclado, Movimento.All(visto.Contains), largura, altura);
   }

   /// <summary>Key fields of the video config (display.cfg and, next to it, autoexec.cfg).</summary>
   public static readonly string[] CamposVideo = ["HardwareCursor", "32bittextures", "BitDepth", "screendepth",
                                                  "RenderDll", "CardDesc"];

   /// <summary>Summary of the video of a config (colors, adapter and renderer), to recognize one config from another
   /// at the same resolution.</summary>
   public static string? Video(string arquivo)
   {
      Dictionary<string, byte[]> arqs;
      try { arqs = XfsLer(File.ReadAllBytes(arquivo)); } catch (Exception) { return null; }

      var arquivos = new[] { @"Root\display.cfg", @"Root\autoexec.cfg" }
                    .Where(arqs.ContainsKey)
                    .Select(k => Encoding.Latin1.GetString(arqs[k]))
                    .ToList();

      var sb = new StringBuilder("VIDEO config");
      foreach (var campo in CamposVideo)
      {
         string? valor = null;
         foreach (var texto in arquivos)
         {
            // display.cfg is searched before autoexec.cfg, so a value found in the first wins.
            var m = Regex.Match(texto, "^\\s*\"?" + Regex.Escape(campo) + "\"?\\s+\"([^\"]*)\"",
                                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (m.Success)
            {
               valor = m.Groups[1].Value;
               break;
            }
         }

         // Spaces become underscores and blanks a dash so each field stays one token in the
         // summary line.
         sb.Append(' ').Append(campo).Append('=').Append(string.IsNullOrWhiteSpace(valor) ? "-" : valor.Replace(' ', '_'));
      }

      return sb.ToString();
   }

   private static int? Numero(string texto, string nome)
   {
      // Only digits are captured, so a value like "1024x768" gives 1024 and a missing field gives
      // null.
      var m = Regex.Match(texto, "\"?" + nome + "\"?\\s+\"?(\\d+)", RegexOptions.IgnoreCase);
      return m.Success ? int.Parse(m.Groups[1].Value) : null;
   }

   /// <summary>Guarantees a valid config.xfs before launching the client and returns what it did.</summary>
   /// <param name="resolucaoOk">Whether the resolution saved in the config is supported by the monitor. When the
   /// saved one comes from an old resolution, the launcher discards it and goes for the default, that
   /// has no resolution of its own.</param>
   public static List<string> Garantir(string clientDir, string copia, Func<int, int, bool>? resolucaoOk = null)
   {
      var log = new List<string>();
      var instalado = Path.Combine(clientDir, Arquivo);
      var defeito = Path.Combine(clientDir, Padrao);
      var atual = Ler(instalado);

      // A config serves only with movement keys and a resolution the monitor accepts; an unknown
      // resolution passes.
      bool Serve(Estado? e) => e is { TemTeclas: true } && ResolucaoServe(e, resolucaoOk);

      if (Serve(atual))
      {
         log.Add($"CHECK config OK keys={atual!.TeclasTeclado} resolution={atual.Resolucao}");
         return log;
      }

      if (atual is null)
         log.Add(File.Exists(instalado) ? "config.xfs unreadable" : "config.xfs missing");
      else if (!atual.TemTeclas)
         log.Add($"{SemTeclas} config.xfs without movement keys (keys={atual.TeclasTeclado}, " +
                 $"{new FileInfo(instalado).Length} bytes)");
      else
         log.Add($"{FalhaResolucao} {atual.Resolucao} not supported by the monitor");

      // The player copy must pass the full check, while the default is checked for keys only,
      // because it has no resolution of its own.
      var fonte = Serve(Ler(copia))                   ? copia
                : Ler(defeito) is { TemTeclas: true } ? defeito
                :                                       null;

      if (fonte is null)
      {
         log.Add($"{FalhaConfig} no player copy and no config.default.xfs with keys");
         return log;
      }

      try
      {
         // The replaced file is kept as .incompleto so the broken config can still be inspected
         // after the restore.
         if (File.Exists(instalado))
            File.Copy(instalado, instalado + ".incompleto", true);
         File.Copy(fonte, instalado, true);
         // The read-only flag is cleared so the client can write its settings back after launch.
         File.SetAttributes(instalado,
                            File.GetAttributes(instalado) & ~FileAttributes.ReadOnly);
         // The file is read again after copying so the log reports what actually landed on disk.
         var restaurado = Ler(instalado);
         log.Add(fonte == copia ? "config.xfs restored from the player copy" : "config.xfs restored from the default");
         if (atual is { TemTeclas: true })
            log.Add($"saved resolution {atual.Resolucao} -> chosen {restaurado?.Resolucao}");
         log.Add(restaurado is { TemTeclas: true }
                    ? $"CHECK config OK keys={restaurado.TeclasTeclado} resolution={restaurado.Resolucao}"
                    : $"{FalhaConfig} restored without keys");
      }
      catch (Exception e)
      {
         log.Add($"{FalhaConfig} config.xfs not saved: {e.Message}");
      }

      return log;
   }

   /// <summary>Whether the resolution configured in the config is supported by the current monitor (true when unknown).</summary>
   private static bool ResolucaoServe(Estado e, Func<int, int, bool>? resolucaoOk) =>
      resolucaoOk is null || e.Largura is not { } l || e.Altura is not { } a || resolucaoOk(l, a);

   /// <summary>Saves a copy of the installed config when it is valid (with movement keys).</summary>
   public static string? Salvar(string clientDir, string copia)
   {
      var instalado = Path.Combine(clientDir, Arquivo);
      var atual = Ler(instalado);
      if (atual is null) return null;
      // A config without movement keys is never saved, so a good player copy is not replaced by a
      // broken one.
      if (!atual.TemTeclas)
         return $"{SemTeclas} config.xfs without movement keys (keys={atual.TeclasTeclado}): player copy kept";

      try
      {
         var bytes = File.ReadAllBytes(instalado);
         // Writing is skipped when the copy already holds the same bytes, and null then means
         // nothing was done.
         if (File.Exists(copia) && File.ReadAllBytes(copia).AsSpan().SequenceEqual(bytes))
            return null;
         Directory.CreateDirectory(Path.GetDirectoryName(copia)!);
         File.WriteAllBytes(copia, bytes);
         return $"config.xfs saved to the player copy (keys={atual.TeclasTeclado}, resolution={atual.Resolucao})";
      }
      catch (Exception e)
      {
         return $"config.xfs copy not saved: {e.Message}";
      }
   }

   /// <summary>Binds of the four movements.</summary>
   public static readonly string[] Movimento = ["Forward", "Backward", "StrafeLeft", "StrafeRight"];

   // ------------------------------------------------------------------- XFS ---
   // The first four bytes give the offset of the trailer: a length-prefixed zlib header, then the directory size and
   // its zlib size (24 bits each) followed by the zlib directory. The file contents are stored in pieces before it.

   public static Dictionary<string, byte[]> XfsLer(byte[] b)
   {
      var def = (int)BitConverter.ToUInt32(b, 0);
      // The trailer starts with a one-byte header length; skipping that header lands on the
      // directory's raw size, then its compressed size.
      var dp = def + 1 + b[def];
      var dc = U24(b, dp + 3);
      var dir = Zlib(b, dp + 6, dc);

      var saida = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
      var pos = 0;
      void No(string prefixo)
      {
         var n = BitConverter.ToUInt32(dir, pos);
         pos += 4;
         var nome = prefixo + Encoding.Latin1.GetString(dir, pos + 1, dir[pos]);
         pos += 1 + dir[pos];
         var off = (int)BitConverter.ToUInt32(dir, pos);
         var raw = (int)BitConverter.ToUInt32(dir, pos + 6);
         var tipo = dir[pos + 14];
         pos += 15;
         // Only type 1 records carry data; any other type is a folder whose name only prefixes its
         // children.
         if (tipo == 1)
            saida[nome] = Dados(b, off, raw);
         // Children follow their parent depth-first, so names are built as a backslash path such
         // as Root\autoexec.cfg.
         for (long i = 0; i < n; i++)
            No(nome + '\\');
      }

      No("");
      return saida;
   }

   // Pieces of a file: 24 bits with flags above the 20 of the size; 4194304 marks a stored piece, 8388608 a
   // compressed piece whose compressed size follows in the next three bytes.
   private static byte[] Dados(byte[] b, int off, int raw)
   {
      var ms = new MemoryStream();
      var p = off;
      // Pieces are read until the raw size is reached; overshooting is caught below as a corrupt
      // entry.
      while (ms.Length < raw)
      {
         var v = U24(b, p);
         // Bit 22 marks a stored piece with a 5-byte header; bit 23 without bit 22 means the
         // compressed size sits in the next three bytes and the header grows to 8.
         var armazenado = (v & 1 << 22) != 0;
         var extra = 5;
         if ((v & 1 << 23) != 0 && !armazenado)
         {
            v = U24(b, p + 3);
            extra = 8;
         }

         // Only the low 20 bits are the length, so the flag bits never add to the count.
         var n = v & 0xFFFFF;
         if (armazenado)
            ms.Write(b, p + extra, n);
         else
            ms.Write(Zlib(b, p + extra, n));
         p += extra + n;
      }

      if (ms.Length != raw)
         throw new InvalidDataException("bloco XFS com tamanho errado");
      return ms.ToArray();
   }

   /// <summary>Rewrites an XFS replacing the contents of the given files; the other files keep their contents and
   /// the directory keeps its order.</summary>
   public static byte[] XfsTrocar(byte[] original, IReadOnlyDictionary<string, byte[]> novos)
   {
      var atuais = XfsLer(original);
      var def = (int)BitConverter.ToUInt32(original, 0);
      var cab = original[def];
      var bins = cab > 0 ? Zlib(original, def + 1, cab) : [];
      var dp = def + 1 + cab;
      var dir = Zlib(original, dp + 6, U24(original, dp + 3));

      var saida = new MemoryStream();
      // Six placeholder bytes keep the first piece off offset zero; the first four are overwritten
      // with the trailer offset once it is known.
      saida.Write(new byte[6]); // the first four get the trailer offset at the end
      var novoDir = (byte[])dir.Clone();
      var pos = 0;
      void No(string prefixo)
      {
         var n = BitConverter.ToUInt32(dir, pos);
         pos += 4;
         var nome = prefixo + Encoding.Latin1.GetString(dir, pos + 1, dir[pos]);
         pos += 1 + dir[pos];
         var reg = pos;
         var tipo = dir[pos + 14];
         pos += 15;
         if (tipo == 1)
         {
            // Files not being replaced are rewritten from their decoded contents, so their pieces
            // may come out compressed differently from the original.
            var cont = novos.TryGetValue(nome, out var n2) ? n2 : atuais[nome];
            // Each file is written as a single piece whose size field holds 20 bits, so contents
            // of 64 KiB or more are refused rather than split.
            if (cont.Length >= 0x10000)
               throw new InvalidDataException(nome + " maior que um bloco XFS");
            var off = saida.Position;
            var z = ZlibComprimir(cont);
            // A compressed piece costs an 8-byte header and a stored one 5, so compression is used
            // only when it wins overall; e.g. 100 bytes packing to 95 would take 103 against 105
            // and is kept compressed.
            if (z.Length + 8 < cont.Length + 5)
            {
               U24W(saida, 0x800000 | cont.Length);
               U24W(saida, z.Length);
               saida.Write(new byte[2]);
               saida.Write(z);
            }
            else
            {
               U24W(saida, 0xC00000 | cont.Length);
               saida.Write(new byte[2]);
               saida.Write(cont);
            }

            // Each directory record keeps the piece offset at +0, two bytes zeroed at +4, the raw
            // size at +6 and the written size at +10; the type byte at +14 stays as read.
            BitConverter.GetBytes((uint)off).CopyTo(novoDir, reg);
            novoDir[reg + 4] = 0;
            novoDir[reg + 5] = 0;
            BitConverter.GetBytes((uint)cont.Length).CopyTo(novoDir, reg + 6);
            BitConverter.GetBytes((uint)(saida.Position - off)).CopyTo(novoDir, reg + 10);
         }

         for (long i = 0; i < n; i++)
            No(nome + '\\');
      }

      No("");

      var cabPos = (int)saida.Position;
      if (bins.Length >= 20)
      {
         // Bytes 16 to 19 of the decompressed header hold the trailer offset, so they are patched
         // to the new position before recompressing; headers shorter than 20 bytes are left out
         // and a zero length written instead.
         BitConverter.GetBytes((uint)cabPos).CopyTo(bins, 16);
         var z = ZlibComprimir(bins);
         // The header length is a single byte, so a compressed header over 255 bytes would be cut
         // short here.
         saida.WriteByte((byte)z.Length);
         saida.Write(z);
      }
      else
         saida.WriteByte(0);

      var dz = ZlibComprimir(novoDir);
      U24W(saida, novoDir.Length);
      U24W(saida, dz.Length);
      saida.Write(dz);

      var res = saida.ToArray();
      BitConverter.GetBytes((uint)cabPos).CopyTo(res, 0);
      return res;
   }

   private static void U24W(Stream s, int v)
   {
      s.WriteByte((byte)v);
      s.WriteByte((byte)(v >> 8));
      s.WriteByte((byte)(v >> 16));
   }

   private static byte[] ZlibComprimir(byte[] d)
   {
      var ms = new MemoryStream();
      using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
         z.Write(d);
      return ms.ToArray();
   }

   private static int U24(byte[] b, int p) => b[p] | b[p + 1] << 8 | b[p + 2] << 16;

   private static byte[] Zlib(byte[] b, int p, int n)
   {
      using var z = new ZLibStream(new MemoryStream(b, p, n), CompressionMode.Decompress);
      var ms = new MemoryStream();
      z.CopyTo(ms);
      return ms.ToArray();
   }
}
