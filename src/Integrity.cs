using System.Security.Cryptography;
using System.Text;

namespace Aldeto;

/// <summary>
/// Verifica a integridade do cliente instalado e do proprio launcher.
///
/// - Manifesto do cliente: a lista de hashes SHA-256 dos arquivos que deveriam
///   estar na pasta do cliente. A assinatura ECDSA e validada contra a chave
///   publica embutida e cada arquivo e conferido contra os hashes.
/// - Manifesto do launcher: a lista de hashes dos binarios do launcher. A cada
///   abertura o launcher se confere; se algum arquivo foi alterado ele recusa abrir.
///
/// A chave PUBLICA e embutida como constante aqui.
/// A privada NUNCA esta neste repositorio.
/// </summary>
internal static class Integrity
{
    /// <summary>Chave publica ECDSA P-256 (SPKI DER, base64). Par da privada kept offline.</summary>
    private const string SigningPublicKeyB64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECD+B3esa4W62lZWbRneT8nI6hBxgoE0L5FtRaU4aE9iYZGn6rgmfS88AB/6cH9CiYhoeDaK5ulG2VxTfGfbBSA==";

    // Itens que NAO podem existir loose em cima do cliente: assim o servidor
    // sempre prevalece.
    private static readonly string[] ForbiddenLoose =
    {
        "init.lua", "modules", "mods", "data", "layouts",
    };

    public readonly record struct Result(bool Ok, string Message);

    /// <summary>
    /// Order matters: the loose-content check runs before anything is read, then signature, then
    /// parse, then per-file hashes, then the sweep for extra files; each step returns on the first
    /// failure.
    /// </summary>
    public static Result Verify(string clientDir, string manifestPath, string sigPath)
    {
        // Nada de loose no cliente: o unico caminho e o data.zip criptografado.
        foreach (var name in ForbiddenLoose)
        {
            var p = Path.Combine(clientDir, name);
            if (Directory.Exists(p) || File.Exists(p))
                return new Result(false,
                    $"Disallowed loose content in the client: '{name}'.\n" +
                    "The client can only run from the encrypted data.zip.\nDelete that file/folder and start again.");
        }

        if (!File.Exists(manifestPath) || !File.Exists(sigPath))
            return new Result(false, "The integrity manifest or its signature is missing. Reinstall the client.");

        var manifestBytes = File.ReadAllBytes(manifestPath);
        byte[] sig;
        // A signature file that is not valid base64 is reported as corrupt here rather than as a
        // failed signature check.
        try { sig = Convert.FromBase64String(File.ReadAllText(sigPath).Trim()); }
        catch { return new Result(false, "Corrupt integrity signature."); }

        // The signature covers the raw manifest bytes, so it is checked before parsing; a manifest
        // edited by even one byte fails here.
        if (!VerifyManifestSignature(manifestBytes, sig))
            return new Result(false, "The manifest signature is NOT valid. Files have been tampered with.");

        var entries = ParseManifest(manifestBytes);
        if (entries is null)
            return new Result(false, "Invalid or empty manifest.");

        // Verifica cada item do bundle contra os hashes assinados.
        using var sha = SHA256.Create();
        foreach (var kv in entries)
        {
            // Converte o separador do manifesto para o do SO.
            var filePath = Path.Combine(clientDir, kv.Key.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(filePath))
                return new Result(false, "A protected file is missing: " + kv.Key);

            // Se o arquivo estiver bloqueado, tenta de novo uma vez apos uma pausa curta.
            FileStream? fs = null;
            // At most two opens: a lock on the first try waits 250 ms, a lock on the second
            // returns failure.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try { fs = File.OpenRead(filePath); break; }
                catch (IOException) { if (attempt == 0) Thread.Sleep(250); else return new Result(false, "file locked: " + kv.Key); }
            }
            // Reached only if the loop ended without opening the stream.
            if (fs is null) return new Result(false, "file locked: " + kv.Key);
            using (fs)
            {
                // Size is compared first so a file of the wrong length is rejected without hashing
                // it.
                if (fs.Length != kv.Value.Size)
                    return new Result(false, "Modified/corrupt file size: " + kv.Key);
                // The same SHA256 instance is reused for every file; ComputeHash starts fresh on
                // each call.
                var hex = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
                if (!string.Equals(hex, kv.Value.Hash, StringComparison.OrdinalIgnoreCase))
                    return new Result(false, "Modified/corrupt file: " + kv.Key);
            }
        }

        // Evita DLL/tampering fora do manifesto em toda a pasta do cliente.
        // `records/` e `setup/` são runtime gerado pelo cliente e não vão no manifesto;
        // os manifestos sao desconsiderados.
        // Logs (`*.log`) também são runtime, não DLLs nem arquivos suspeitos.
        var manifestFull = Path.GetFullPath(manifestPath);
        var sigFull = Path.GetFullPath(sigPath);
        // Runs after every listed file has matched, so any file found here is either runtime
        // output, a log, or unlisted content.
        foreach (var file in Directory.EnumerateFiles(clientDir, "*", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(file);
            // The manifest and its signature may sit inside the client folder, and they are not
            // listed in the manifest itself.
            if (full.Equals(manifestFull, StringComparison.OrdinalIgnoreCase) ||
                full.Equals(sigFull, StringComparison.OrdinalIgnoreCase))
                continue;

            // Normalised to '/' so it matches manifest keys, which are stored with '/' separators.
            var rel = Path.GetRelativePath(clientDir, file).Replace('\\', '/');
            var top = rel.Split('/')[0];
            if (string.Equals(top, "setup", StringComparison.OrdinalIgnoreCase))
            {
                // Everything under setup is allowed except this one dump file.
                if (rel.Equals("setup/exception.dmp", StringComparison.OrdinalIgnoreCase))
                    return new Result(false, "Disallowed runtime file: " + rel);
                continue;
            }
            if (string.Equals(top, "records", StringComparison.OrdinalIgnoreCase))
            {
                // Under records only files ending in .record pass; any other name there fails.
                if (rel.EndsWith(".record", StringComparison.OrdinalIgnoreCase))
                    continue;
                return new Result(false, "Disallowed runtime file: " + rel);
            }
            var fileName = Path.GetFileName(rel).ToLowerInvariant();
            // Lookup ignores case because the manifest dictionary uses OrdinalIgnoreCase; a name
            // ending in .log passes in any folder.
            if (!fileName.EndsWith(".log") && !entries.ContainsKey(rel))
                return new Result(false, "Unauthorized file detected in the client: " + rel);
        }

        return new Result(true, "Integrity verified.");
    }

    /// <summary>
    /// Confere os binarios do proprio launcher contra o manifesto de integridade
    /// do launcher. `manifestPath`/`sigPath` apontam para a pasta do launcher.
    /// Se o manifesto ou a assinatura nao existirem ou nao baterem, o
    /// resultado e negativo.
    /// </summary>
    public static Result VerifyLauncherSelf(string launcherDir, string manifestPath, string sigPath)
    {
        if (!File.Exists(manifestPath) || !File.Exists(sigPath))
            return new Result(false,
                "The launcher integrity manifest or its signature is missing. Reinstall the launcher.");

        var manifestBytes = File.ReadAllBytes(manifestPath);
        byte[] sig;
        try { sig = Convert.FromBase64String(File.ReadAllText(sigPath).Trim()); }
        catch { return new Result(false, "Corrupt launcher integrity signature."); }

        if (!VerifyManifestSignature(manifestBytes, sig))
            return new Result(false,
                "The launcher manifest signature is NOT valid. The launcher has been tampered with.");

        var entries = ParseManifest(manifestBytes);
        if (entries is null)
            return new Result(false, "Invalid launcher manifest.");

        // Arquivos listados no manifesto do launcher: tamanho + SHA-256.
        // Quando um arquivo muda (crack/removido), o conteudo nao bate e nao abre.
        using var sha = SHA256.Create();
        foreach (var kv in entries)
        {
            var filePath = Path.Combine(launcherDir, kv.Key.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(filePath))
                return new Result(false, "A launcher file is missing: " + kv.Key);

            // Unlike the client check, there is no retry on a locked file; an IOException
            // propagates to the caller.
            using (var fs = File.OpenRead(filePath))
            {
                if (fs.Length != kv.Value.Size)
                    return new Result(false, "Modified launcher file (size): " + kv.Key);
                var hex = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
                if (!string.Equals(hex, kv.Value.Hash, StringComparison.OrdinalIgnoreCase))
                    return new Result(false, "Modified launcher file: " + kv.Key);
            }
        }

        // Nenhum DLL pode aparecer ao lado do launcher sem estar no
        // manifesto: e a forma classica de DLL hijack (crack injeta um
        // version.dll proxy que repassa as exports verdadeiras).
        foreach (var file in Directory.EnumerateFiles(launcherDir, "*", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(file);
            // The manifest, its signature, temporary files from WriteFloor and .old files are
            // skipped by name.
            if (fileName.Equals(Path.GetFileName(manifestPath), StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals(Path.GetFileName(sigPath), StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith(".aldetotmp", StringComparison.OrdinalIgnoreCase) ||
                fileName.EndsWith(".old", StringComparison.OrdinalIgnoreCase))
                continue;

            // Qualquer .dll que não esteja no manifesto é apanhado.
            if (fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
                !entries.ContainsKey(fileName))
                return new Result(false, "Unauthorized DLL beside the launcher: " + fileName);

            // Only reached by names not ending in .dll, so this list adds nothing for names that
            // end in .dll.
            if (!entries.ContainsKey(fileName) &&
                LauncherHijackDlls.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                return new Result(false, "Hijack DLL beside the launcher: " + fileName);
        }

        return new Result(true, "Launcher self-integrity verified.");
    }

    // DLLs com nomes de proxies conhecidos postos ao lado do launcher.
    private static readonly string[] LauncherHijackDlls =
        { "version.dll", "winmm.dll", "dbghelp.dll", "dinput8.dll", "dxgi.dll",
          "winhttp.dll", "wininet.dll", "shlwapi.dll", "iphlpapi.dll", "dnsapi.dll" };

    // =================================================================
    //  Assinatura ECDSA sobre o manifesto (chave pública embutida)
    // =================================================================

    /// <summary>
    /// Verifica o manifesto assinado. A chave pública é embutida (constante),
    /// então descompilar o launcher não deixa o atacante re-assinar.
    /// </summary>
    public static bool VerifyManifestSignature(byte[] manifestBytes, byte[] sig)
    {
        // Outside the try, so a bad key constant throws instead of falling back.
        var pubBytes = Convert.FromBase64String(SigningPublicKeyB64);
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(pubBytes, out _);
            // Tenta primeiro o ECDsa do .NET; se ele falhar, usa a
            // implementação P-256 própria como fallback.
            return ecdsa.VerifyData(manifestBytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch
        {
            // Any exception from key import or VerifyData lands here; a false from VerifyData is
            // returned as is and does not reach the fallback.
            return EcdsaP256.Verify(pubBytes, manifestBytes, sig);
        }
    }

    /// <summary>
    /// Formato: primeira linha literal "ALDETO-MANIFEST-1" ou "ALDETO-MANIFEST-2"
    /// (a versão 2 traz em seguida a linha "rel N" com o counter, N &gt; 0);
    /// cada linha seguinte "caminho relativo|bytes|sha256". Tamanho negativo é rejeitado.
    /// Caminhos absolutos ou com campos malformados/duplicados invalidam o manifesto.
    /// </summary>
    public static Dictionary<string, (long Size, string Hash)>? ParseManifest(byte[] manifestBytes)
        => ParseManifest(manifestBytes, out _);

    /// <summary>
    /// Returns null for any fault, never a partial dictionary; counter stays 0 for a version-1
    /// manifest.
    /// </summary>
    public static Dictionary<string, (long Size, string Hash)>? ParseManifest(byte[] manifestBytes, out ulong counter)
    {
        counter = 0UL;
        var dict = new Dictionary<string, (long, string)>(StringComparer.OrdinalIgnoreCase);
        var text = Encoding.UTF8.GetString(manifestBytes);
        var headerOk = false;
        var hasCounter = false;
        var expectCounter = false;
        // Lines are trimmed, so CRLF endings work and blank lines are skipped anywhere.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (!headerOk)
            {
                if (line != "ALDETO-MANIFEST-1" && line != "ALDETO-MANIFEST-2") return null;
                headerOk = true;
                // With version 2, the first non-blank line after the header must be the counter
                // line.
                hasCounter = expectCounter = line == "ALDETO-MANIFEST-2";
                continue;
            }

            if (expectCounter)
            {
                expectCounter = false;
                // "rel 0" is rejected, so a version-2 counter is always at least 1.
                if (!line.StartsWith("rel ", StringComparison.Ordinal) ||
                    !ulong.TryParse(line.AsSpan(4), out var value) || value == 0UL)
                    return null;
                counter = value;
                continue;
            }

            var c1 = line.IndexOf('|');
            // First and last '|' are used, so a hash cannot contain '|' and the size field must
            // lie between them; "a|b" has c1 == c2 and fails.
            var c2 = line.LastIndexOf('|');
            if (c1 <= 0 || c2 <= c1) return null;
            var path = line.Substring(0, c1);
            // A size that does not parse becomes -1 and is rejected by the check below.
            var size = long.TryParse(line.Substring(c1 + 1, c2 - c1 - 1), out var s) ? s : -1L;
            var hash = line.Substring(c2 + 1);
            // Path deve ser relativo (e resolvido contra a pasta base);
            // caminho absoluto poderia forçar o launcher a ler fora dela.
            if (!IsSafeManifestPath(path) || size < 0 || hash.Length != 64 || !hash.All(char.IsAsciiHexDigit))
                return null;
            // Keys ignore case, so "A.dll" and "a.dll" together count as a duplicate and void the
            // manifest.
            if (!dict.TryAdd(path, (size, hash)))
                return null;
        }
        // Covers a version-2 manifest that ends right after its header, before the counter line.
        if (hasCounter && counter == 0UL) return null;
        return headerOk && dict.Count > 0 ? dict : null;
    }

    private static bool IsSafeManifestPath(string path)
    {
        // Backslashes are refused so '/' is the only separator; '.' and '..' parts could point
        // outside the base folder.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains('\\')) return false;
        return path.Split('/').All(part => part.Length > 0 && part != "." && part != "..");
    }

    /// <summary>Último counter aceito para este cliente (0 se nunca instalou).</summary>
    public static ulong ReadFloor(string floorPath)
    {
        try
        {
            // A missing, unreadable or non-numeric file reads as 0.
            if (File.Exists(floorPath) && ulong.TryParse(File.ReadAllText(floorPath).Trim(), out var v))
                return v;
        }
        catch { }
        return 0UL;
    }

    /// <summary>Grava o counter aceito.</summary>
    public static void WriteFloor(string floorPath, ulong value)
    {
        try
        {
            // Written to a temp file and then moved over the target, so a reader never sees a
            // half-written value; failures are swallowed and the old value stays.
            var tmp = floorPath + ".aldetotmp";
            File.WriteAllText(tmp, value.ToString());
            File.Move(tmp, floorPath, true);
        }
        catch { }
    }

    public static string FileHashHex(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    public static string BytesHashHex(byte[] data)
    {
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    /// <summary>
    /// Arquivos do cliente instalado divergentes do manifesto assinado
    /// (ausentes, tamanho ou SHA-256 diferentes), relativos.
    /// null = manifesto/assinatura inválidos (não há contra o que comparar).
    /// </summary>
    public static List<string>? ListMismatchingFiles(string clientDir, string manifestPath, string sigPath)
    {
        // Unlike Verify, this never stops early: every bad entry is collected, and a locked or
        // unreadable file counts as mismatching.
        if (!File.Exists(manifestPath) || !File.Exists(sigPath)) return null;
        byte[] manifestBytes, sig;
        try
        {
            manifestBytes = File.ReadAllBytes(manifestPath);
            sig = Convert.FromBase64String(File.ReadAllText(sigPath).Trim());
        }
        catch { return null; }
        if (!VerifyManifestSignature(manifestBytes, sig)) return null;
        var entries = ParseManifest(manifestBytes);
        if (entries is null) return null;

        var bad = new List<string>();
        using var sha = SHA256.Create();
        foreach (var kv in entries)
        {
            var filePath = Path.Combine(clientDir, kv.Key.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(filePath)) { bad.Add(kv.Key); continue; }
            try
            {
                using var fs = File.OpenRead(filePath);
                if (fs.Length != kv.Value.Size) { bad.Add(kv.Key); continue; }
                var hex = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
                if (!string.Equals(hex, kv.Value.Hash, StringComparison.OrdinalIgnoreCase))
                    bad.Add(kv.Key);
            }
            catch (IOException) { bad.Add(kv.Key); }
        }
        // An empty list means every listed file matched; unlisted extra files are not reported
        // here.
        return bad;
    }

}
