/*
 * Turns a plaintext package that matches its signed manifest into a chunked AES-GCM container, and
 * turns such a container back into the package. CreateAsync hashes the source, hands a fresh
 * 32-byte key to the caller's protectKey callback, writes a header and one tagged record per chunk
 * to a temporary file, renames it into place, builds the descriptor and then proves the result by
 * running DecryptAsync on it. DecryptAsync rebuilds the expected header from the descriptor and
 * authenticates each chunk against that header and the chunk's position. It renames its output
 * into place only after the ciphertext and plaintext hashes both match. The path helpers refuse
 * reparse points and targets that already exist.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

public static class PermanentEncryptedPackage
{
    static readonly byte[] Magic = "OYNPKG03"u8.ToArray();
    /// <summary>
    /// FixedHeader counts the bytes before the ASCII GameId and PatchVersion. Magic is at 0, format
    /// 3 at 8, chunk size at 12, plaintext size at 16, plaintext SHA-256 at 24–55, key id at 56–71,
    /// nonce prefix at 72–79, name lengths at 80 and 82, variant at 84, then three zero bytes.
    /// </summary>
    const int FixedHeader = 88, TagSize = 16;
    public static async Task<EncryptedPackageDescriptor> CreateAsync(string source, string target, PatchManifest manifest, string variant,
        Func<string, ReadOnlyMemory<byte>, Task> protectKey, int chunkSize = 4 * 1024 * 1024, CancellationToken ct = default)
    {
        string keyId = Guid.NewGuid().ToString("N"); EncryptedPackageDescriptor.ValidateIdentity(manifest.GameId,manifest.PatchVersion,variant,keyId);
        // The plaintext must be 1 byte to 3 GiB and chunks 64 KiB to 8 MiB in 64 KiB steps, so
        // there are at most 49,152 chunks and the uint index cannot wrap.
        long sourceSize = manifest.PackageSize; if (sourceSize is <=0 or >3221225472L || chunkSize is < 65536 or > 8388608 || chunkSize%65536!=0) throw new InvalidDataException("Şifreleme boyutu geçersiz.");
        SafeFile(source); NewTarget(target);
        // The key and the 8-byte prefix are new for each package; the nonce is the prefix plus the
        // chunk index, so no nonce repeats under one key.
        byte[] key=RandomNumberGenerator.GetBytes(32), prefix=RandomNumberGenerator.GetBytes(8), cipher=new byte[chunkSize], plain=new byte[chunkSize];
        string temp=target+".creating-"+Guid.NewGuid().ToString("N");
        try
        {
            await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,131072,true);
            // This first pass hashes the whole source before any key is made; a second hash taken
            // during encryption catches changes made after this point.
            if(input.Length!=manifest.PackageSize || !Convert.ToHexString(await SHA256.HashDataAsync(input,ct)).Equals(manifest.PackageSha256,StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("Özgün paket SHA/boyutu imzalı kimlikle eşleşmiyor.");
            // The rewind is needed because hashing left the stream at its end. protectKey sees the
            // key before any ciphertext exists, and the same array is zeroed in the finally, so
            // the callback must copy whatever it keeps.
            input.Position=0; await protectKey(keyId,key); byte[] header=Header(manifest,variant,keyId,chunkSize,prefix);
            await using (var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,131072,true))
            {
                await output.WriteAsync(header,ct);
                using var aes=new AesGcm(key,TagSize); using var originalHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // The AAD is the whole header followed by an 8-byte slot that each chunk
                // overwrites with its index and length.
                byte[] nonce=new byte[12], rec=new byte[24], aad=new byte[header.Length+8]; header.CopyTo(aad,0); prefix.CopyTo(nonce,0);
                long left=manifest.PackageSize; uint index=0;
                try
                {
                    while(left>0)
                    {
                        // For example, 10 MiB with 4 MiB chunks gives chunks of 4, 4 and 2 MiB at
                        // indexes 0, 1 and 2, and a ciphertext of header + 3×24 + 10 MiB.
                        int current=(int)Math.Min(left,chunkSize); await input.ReadExactlyAsync(plain.AsMemory(0,current),ct); originalHash.AppendData(plain,0,current);
                        // Each 24-byte record holds the index and length little-endian in bytes
                        // 0–7, then the 16-byte tag that Encrypt writes into bytes 8–23.
                        BinaryPrimitives.WriteUInt32LittleEndian(rec,index); BinaryPrimitives.WriteUInt32LittleEndian(rec.AsSpan(4),(uint)current); var counterHeader=rec.AsSpan(0,8);
                        // Nonce bytes 8–11 hold the index big-endian, while the record stores it
                        // little-endian.
                        counterHeader.CopyTo(aad.AsSpan(header.Length)); BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8),index); aes.Encrypt(nonce,plain.AsSpan(0,current),cipher.AsSpan(0,current),rec.AsSpan(8,TagSize),aad);
                        await output.WriteAsync(rec,ct); await output.WriteAsync(cipher.AsMemory(0,current),ct);
                        CryptographicOperations.ZeroMemory(plain); left-=current; index++;
                    }
                    // The Position check catches a source that grew, and the matching hash shows
                    // the bytes encrypted are the ones verified earlier.
                    if(input.Position!=input.Length || !Convert.ToHexString(originalHash.GetHashAndReset()).Equals(manifest.PackageSha256,StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Şifreleme sırasında özgün paket değişti.");
                    // Flush(true) pushes the data to disk before the rename makes the file
                    // visible.
                    await output.FlushAsync(ct); output.Flush(true);
                }
                finally{CryptographicOperations.ZeroMemory(nonce);CryptographicOperations.ZeroMemory(rec);CryptographicOperations.ZeroMemory(aad);}
            }
            // File.Move without overwrite throws if the target appeared in the meantime.
            File.Move(temp,target);
            await using var final=File.OpenRead(target);
            EncryptedPackageDescriptor descriptor=new()
            { GameId=manifest.GameId,PatchVersion=manifest.PatchVersion,DeliveryVariant=variant,KeyId=keyId,PlaintextSize=manifest.PackageSize,
              PlaintextSha256=manifest.PackageSha256.ToLowerInvariant(),CiphertextSize=final.Length,
              CiphertextSha256=Convert.ToHexString(await SHA256.HashDataAsync(final,ct)).ToLowerInvariant(),
              HeaderSha256=Convert.ToHexString(SHA256.HashData(header)).ToLowerInvariant(),ChunkSize=chunkSize,
              ManifestPayloadSha256=EncryptedPackageDescriptor.ManifestIdentity(manifest)};
            // The round trip uses the key still held in memory; its decrypted copy is deleted
            // whether or not it succeeds.
            descriptor.Validate(); string local=target+".local-verification-"+Guid.NewGuid().ToString("N")+".zip";
            try{ await DecryptAsync(target,local,key,descriptor,ct);} finally{DeleteOwned(local);} return descriptor;
        }
        catch{DeleteOwned(temp);throw;} finally{CryptographicOperations.ZeroMemory(key);CryptographicOperations.ZeroMemory(prefix);CryptographicOperations.ZeroMemory(cipher);CryptographicOperations.ZeroMemory(plain);}
    }
    /// <summary>
    /// Checks only the ciphertext's length and SHA-256 against the descriptor, using no key and
    /// doing no decryption.
    /// </summary>
    public static async Task VerifyCiphertextAsync(string source,EncryptedPackageDescriptor descriptor,CancellationToken ct=default)
    { descriptor.Validate(); SafeFile(source); await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,131072,true); if(input.Length!=descriptor.CiphertextSize || !Convert.ToHexString(await SHA256.HashDataAsync(input,ct)).Equals(descriptor.CiphertextSha256,StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Şifreli nesne SHA/boyutu doğrulanamadı."); }
    public static async Task DecryptAsync(string source,string target,ReadOnlyMemory<byte> key,EncryptedPackageDescriptor descriptor,CancellationToken ct=default)
    {
        if(key.Length!=32)throw new CryptographicException("Çözme anahtarı geçersiz."); descriptor.Validate(); SafeFile(source); NewTarget(target); string temp=target+".authenticating-"+Guid.NewGuid().ToString("N");
        byte[] cipher=new byte[descriptor.ChunkSize], plain=new byte[descriptor.ChunkSize];
        try
        {
            await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,131072,true); if(input.Length!=descriptor.CiphertextSize)throw new CryptographicException("Şifreli nesne SHA/boyutu doğrulanamadı.");
            using var cipherHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The header length comes from the descriptor's name lengths. The header is also the
            // first input to the whole-file ciphertext hash.
            byte[] header=new byte[FixedHeader+descriptor.GameId.Length+descriptor.PatchVersion.Length]; await input.ReadExactlyAsync(header,ct); cipherHash.AppendData(header);
            // Only the nonce prefix comes from the file; every other field comes from the
            // descriptor, so a header for another game, version, key, variant or chunk size fails
            // the comparison, and HeaderSha256 also pins the prefix.
            byte[] expected=Header(new PatchManifest{GameId=descriptor.GameId,PatchVersion=descriptor.PatchVersion,PackageSize=descriptor.PlaintextSize,PackageSha256=descriptor.PlaintextSha256},descriptor.DeliveryVariant,descriptor.KeyId,descriptor.ChunkSize,header.AsSpan(72,8).ToArray());
            if(!header.AsSpan().SequenceEqual(expected)||!Convert.ToHexString(SHA256.HashData(header)).Equals(descriptor.HeaderSha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("Şifreli header kimliği doğrulanamadı.");
            await using (var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,131072,true))
            {
                using var aes=new AesGcm(key.Span,TagSize);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] nonce=new byte[12],rec=new byte[24],aad=new byte[header.Length+8];header.CopyTo(aad,0);header.AsSpan(72,8).CopyTo(nonce);
                long left=descriptor.PlaintextSize;uint index=0;
                try
                {
                    while(left>0)
                    {
                        int n=(int)Math.Min(left,descriptor.ChunkSize);await input.ReadExactlyAsync(rec,ct);
                        // Chunks that are reordered, dropped or resized are rejected before
                        // decryption; the AAD binds the same index and length as well.
                        if(BinaryPrimitives.ReadUInt32LittleEndian(rec)!=index||BinaryPrimitives.ReadUInt32LittleEndian(rec.AsSpan(4))!=n)throw new CryptographicException("Şifreli parça sırası/uzunluğu geçersiz.");
                        await input.ReadExactlyAsync(cipher.AsMemory(0,n),ct);cipherHash.AppendData(rec);cipherHash.AppendData(cipher,0,n);
                        rec.AsSpan(0,8).CopyTo(aad.AsSpan(header.Length));BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8),index);
                        // Decrypt throws on a tag mismatch, so an unauthenticated chunk is never
                        // written. Output goes only to the temporary file.
                        aes.Decrypt(nonce,cipher.AsSpan(0,n),rec.AsSpan(8,TagSize),plain.AsSpan(0,n),aad);hash.AppendData(plain,0,n);await output.WriteAsync(plain.AsMemory(0,n),ct);
                        CryptographicOperations.ZeroMemory(plain);left-=n;index++;
                    }
                    // Position equal to Length rejects trailing bytes after the last expected
                    // chunk.
                    if(input.Position!=input.Length||!Convert.ToHexString(cipherHash.GetHashAndReset()).Equals(descriptor.CiphertextSha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("Şifreli nesne SHA/boyutu doğrulanamadı.");
                    if(!Convert.ToHexString(hash.GetHashAndReset()).Equals(descriptor.PlaintextSha256,StringComparison.OrdinalIgnoreCase))throw new CryptographicException("Çözülen ZIP SHA/boyutu doğrulanamadı.");
                    await output.FlushAsync(ct);output.Flush(true);
                }
                finally{CryptographicOperations.ZeroMemory(nonce);CryptographicOperations.ZeroMemory(rec);CryptographicOperations.ZeroMemory(aad);}
            }
            // The target appears only after the chunk tags and both hashes have passed.
            File.Move(temp,target);
        }
        catch{DeleteOwned(temp);throw;}
        finally{CryptographicOperations.ZeroMemory(cipher);CryptographicOperations.ZeroMemory(plain);}
    }
    static byte[] Header(PatchManifest m,string variant,string keyId,int chunkSize,byte[] prefix)
    {
        // Checked casts throw OverflowException when a value does not fit its header field.
        byte[] h=new byte[FixedHeader+m.GameId.Length+m.PatchVersion.Length];Magic.CopyTo(h,0);BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(8),3);BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(12),checked((uint)chunkSize));
        BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(16),checked((ulong)m.PackageSize));Convert.FromHexString(m.PackageSha256).CopyTo(h,24);Convert.FromHexString(keyId).CopyTo(h,56);prefix.CopyTo(h,72);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(80),checked((ushort)m.GameId.Length));BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(82),checked((ushort)m.PatchVersion.Length));
        // The variant string "full" is stored as 0, and any other string as 1.
        h[84]=(byte)(variant=="full"?0:1);System.Text.Encoding.ASCII.GetBytes(m.GameId).CopyTo(h,FixedHeader);System.Text.Encoding.ASCII.GetBytes(m.PatchVersion).CopyTo(h,FixedHeader+m.GameId.Length);
        return h;
    }
    /// <summary>
    /// The file must exist, must not be a reparse point, and no ancestor directory may be one.
    /// </summary>
    static void SafeFile(string path){if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Paket dosyası güvenli değil.");RejectParents(path);}
    /// <summary>
    /// RejectParents runs twice because the first pass skips directories that do not exist yet; the
    /// second pass covers them once CreateDirectory has made them.
    /// </summary>
    static void NewTarget(string path){if(File.Exists(path)||Directory.Exists(path))throw new IOException("Önceki paket korunur; hedef zaten var.");RejectParents(path);Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);RejectParents(path);}
    /// <summary>
    /// Walks from the immediate parent up to the root, skipping directories that do not exist.
    /// </summary>
    static void RejectParents(string path){for(var d=Directory.GetParent(Path.GetFullPath(path));d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Paket yolu bağlantı içeremez.");}
    /// <summary>
    /// A missing path is a no-op, and a reparse point is left in place rather than deleted.
    /// </summary>
    static void DeleteOwned(string path){if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)==0)File.Delete(path);}
}
