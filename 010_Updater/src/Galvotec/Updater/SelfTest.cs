/*
 * Runs an end-to-end check of the update pipeline with a throwaway Ed25519 key pair. It builds an
 * old and a new file tree in a fresh temp directory, packs a full zip and a delta zip, and signs a
 * manifest. It then runs UpdaterCli.Check, ManifestVerifier, ManifestSigner, PackageStager and the
 * Authenticode verifier against valid and deliberately broken inputs. Later cases reuse the signed
 * json, the verified payload and the zips built earlier, so the setup steps must run first. Each
 * outcome goes through Expect, which prints a line and bumps a pass or fail counter.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Galvotec.Update;

namespace Galvotec.Updater;

/// <summary>
/// Updater'ın kendi kendine testi.
///
/// Üretim imzalama anahtarı kullanılmaz — rastgele geçici bir anahtar üretilir
/// ve kapanışta bellekten temizlenir. Testler geçici bir dizinde çalışır.
/// Çıkış kodları: 0 geçti, 1 kaldı.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Returns 0 when every expectation held and 1 when any failed; an exception other than
    /// UpdateRejectedException escapes Run after the finally block has cleaned up.
    /// </summary>
    public static int Run()
    {
        int pass = 0, fail = 0;
        void Expect(string name, bool ok)
        {
            Console.WriteLine((ok ? "  GEÇTİ" : "  KALDI") + "  " + name);
            if (ok) pass++; else fail++;
        }
        // Only UpdateRejectedException counts as rejection; an action that completes normally
        // yields false, and any other exception type is not caught and ends the whole run.
        bool Rejected(Action action)
        {
            try
            {
                action();
                return false;
            }
            catch (UpdateRejectedException)
            {
                return true;
            }
        }

        (byte[] seed, byte[] publicKey) = UpdateEd25519.GenerateKeyPair();
        // The ring holds only the throwaway public key under id "selftest", the same key id passed
        // to every ManifestSigner.Sign call below.
        var ring = new UpdateKeyRing([new KeyValuePair<string, byte[]>("selftest", publicKey)]);
        // The first eight hex characters of a new Guid give each run its own directory.
        string dir = Path.Combine(Path.GetTempPath(), "galvotec-updater-selftest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            // Eski ve yeni ağaç geçici dizinde kurulur.
            string oldTree = Path.Combine(dir, "v100");
            string newTree = Path.Combine(dir, "v101");
            Directory.CreateDirectory(Path.Combine(oldTree, "sub"));
            Directory.CreateDirectory(Path.Combine(newTree, "sub"));
            // The trees differ in three ways: the server dll changes content, sub/ortak.dll stays
            // identical, silinecek.dll exists only in the old tree and yeni.dll only in the new
            // one.
            File.WriteAllText(Path.Combine(oldTree, "Galvotec.Pos.Server.dll"), "eski");
            File.WriteAllText(Path.Combine(oldTree, "sub", "ortak.dll"), "ayni");
            File.WriteAllText(Path.Combine(oldTree, "silinecek.dll"), "x");
            File.WriteAllText(Path.Combine(newTree, "Galvotec.Pos.Server.dll"), "yeni");
            File.WriteAllText(Path.Combine(newTree, "sub", "ortak.dll"), "ayni");
            File.WriteAllText(Path.Combine(newTree, "yeni.dll"), "eklendi");

            string full = Path.Combine(dir, "full.zip");
            string delta = Path.Combine(dir, "delta.zip");
            // BuildFull returns the per-file entries that become the signed Files list, and the
            // delta is built against a scan of the old tree; the later check deltaCount == 2
            // matches the one changed and one added file.
            List<UpdateFileEntry> manifestFiles = PackageBuilder.BuildFull(newTree, full);
            (_, int deltaCount) = PackageBuilder.BuildDelta(newTree, FileTree.Scan(oldTree), delta);

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Size and Sha256 come from the zips just written, and both MinimumVersion and the
            // delta BaseVersion are 1.0.0, the version the old tree represents.
            var good = new UpdatePayload
            {
                Channel = "kararli",
                Component = "server",
                Version = "1.0.1",
                Label = "1.0.1-selftest",
                ReleasedAt = now,
                ExpiresAt = now.AddDays(30),
                MinimumVersion = "1.0.0",
                Package = new UpdatePackageInfo
                {
                    FileName = "full.zip",
                    Size = new FileInfo(full).Length,
                    Sha256 = Hex.Sha256File(full)
                },
                Deltas =
                [
                    new UpdateDeltaInfo
                    {
                        BaseVersion = "1.0.0",
                        FileName = "delta.zip",
                        Size = new FileInfo(delta).Length,
                        Sha256 = Hex.Sha256File(delta),
                        FileCount = deltaCount
                    }
                ],
                Files = manifestFiles
            };
            // The seed is still intact here because it is zeroed only in finally; json is the
            // signed text that many later cases reuse.
            string json = ManifestSigner.Sign(good, "selftest", seed);
            string manifestPath = Path.Combine(dir, "manifest.json");
            File.WriteAllText(manifestPath, json);

            // Current 1.0.0 is older than the manifest's 1.0.1, so exit code 10 is expected; the
            // next case uses current 1.0.1 and expects 0.
            Expect("Geçerli manifest + güncelleme var (çıkış 10)",
                UpdaterCli.Check(new Dictionary<string, string> { ["manifest"] = manifestPath, ["current"] = "1.0.0" }, ring) == 10);
            Expect("Aynı sürümde güncelleme yok (çıkış 0)",
                UpdaterCli.Check(new Dictionary<string, string> { ["manifest"] = manifestPath, ["current"] = "1.0.1" }, ring) == 0);

            Expect("Bozuk imza reddedilir", Rejected(() =>
            {
                var envelope = JsonSerializer.Deserialize<UpdateManifest>(json, UpdateFormat.Json)!;
                byte[] sig = B64Url.Decode(envelope.Signature);
                // XOR with 0xff inverts every bit of the first signature byte while keeping the
                // envelope well-formed, so only the signature check can fail.
                sig[0] ^= 0xff;
                ManifestVerifier.Verify(
                    JsonSerializer.Serialize(envelope with { Signature = B64Url.Encode(sig) }), ring, null);
            }));
            Expect("İmza başka payload'a taşınamaz", Rejected(() =>
            {
                var envelope = JsonSerializer.Deserialize<UpdateManifest>(json, UpdateFormat.Json)!;
                // The original signature is kept but the payload is re-encoded with Version 9.9.9,
                // so the signature no longer matches the payload bytes it is paired with.
                byte[] other = JsonSerializer.SerializeToUtf8Bytes(good with { Version = "9.9.9" }, UpdateFormat.Json);
                ManifestVerifier.Verify(
                    JsonSerializer.Serialize(envelope with { Payload = B64Url.Encode(other) }), ring, null);
            }));
            Expect("Bilinmeyen anahtar reddedilir", Rejected(() =>
            {
                // The ring here contains only a freshly generated key under id "baska", so the
                // "selftest" key id recorded in json has no match.
                var (_, otherPub) = UpdateEd25519.GenerateKeyPair();
                ManifestVerifier.Verify(json, new UpdateKeyRing([new KeyValuePair<string, byte[]>("baska", otherPub)]), null);
            }));
            // Signed with the valid key, so the only reason for rejection is the channel mismatch
            // with the device's "kararli".
            string beta = ManifestSigner.Sign(good with { Channel = "beta" }, "selftest", seed);
            Expect("Kararlı cihaz beta manifestini reddeder", Rejected(() =>
                ManifestVerifier.Verify(beta, ring, new ManifestVerifyOptions { DeviceChannel = "kararli" })));
            // LastSeenVersion 1.0.2 is newer than the manifest's 1.0.1, which makes accepting it a
            // downgrade.
            Expect("Geri alma (son görülenden eski) reddedilir", Rejected(() =>
                ManifestVerifier.Verify(json, ring, new ManifestVerifyOptions { LastSeenVersion = "1.0.2" })));
            // ReleasedAt is moved two days back so that it still precedes ExpiresAt; only the
            // expiry one minute ago is out of range.
            Expect("Süresi dolmuş manifest imzalanamaz", Rejected(() =>
                ManifestSigner.Sign(good with { ExpiresAt = now.AddMinutes(-1), ReleasedAt = now.AddDays(-2) }, "selftest", seed)));
            // Now is set 31 days ahead, one day past ExpiresAt of now plus 30 days.
            Expect("Süresi dolmuş manifest kabul edilmez", Rejected(() =>
                ManifestVerifier.Verify(json, ring, new ManifestVerifyOptions { Now = now.AddDays(31) })));

            // A bundle package carries a download URL instead of Files and Deltas, and this first
            // URL's host is one the signer is expected to refuse.
            var bundle = good with
            {
                Package = good.Package with { Kind = "bundle", FileName = "Pelrito-Kurulum.exe", Url = "https://ornek.com/x.exe" },
                Files = null,
                Deltas = null
            };
            Expect("İzinsiz sunucu reddedilir (bundle)", Rejected(() => ManifestSigner.Sign(bundle, "selftest", seed)));
            // Same bundle with an allowed-looking host, but plain http, so the scheme alone
            // triggers rejection.
            Expect("Düz HTTP reddedilir (bundle)", Rejected(() =>
                ManifestSigner.Sign(bundle with { Package = bundle.Package with { Url = "http://guncelleme.galvotec.example/x.exe" } }, "selftest", seed)));
            // okBundle uses https on the accepted host; both the current and the older installer
            // file names must sign without rejection.
            var okBundle = bundle with
            {
                Package = bundle.Package with { Url = "https://guncelleme.galvotec.example/api/updates/packages/1/Pelrito-Kurulum.exe" }
            };
            Expect("Bundle adı Pelrito-Kurulum.exe ve eski GALVOTEC-Adisyon-Kurulum.exe kabul edilir",
                !Rejected(() => ManifestSigner.Sign(okBundle, "selftest", seed)) &&
                !Rejected(() => ManifestSigner.Sign(okBundle with { Package = okBundle.Package with { FileName = "GALVOTEC-Adisyon-Kurulum.exe" } }, "selftest", seed)));
            Expect("Tanınmayan bundle adı reddedilir", Rejected(() =>
                ManifestSigner.Sign(okBundle with { Package = okBundle.Package with { FileName = "kurulum.exe" } }, "selftest", seed)));
            // Size 1 and a 64-character hash keep the entry well-shaped, so only the "../" path
            // can cause the rejection.
            Expect("Güvensiz dosya yolu reddedilir (../)", Rejected(() =>
                ManifestSigner.Sign(good with { Files = [new UpdateFileEntry("../kotu.dll", 1, new string('a', 64))] }, "selftest", seed)));

            // Verified with null options; this payload is reused by every Stage call below.
            var verified = ManifestVerifier.Verify(json, ring, null);
            string staging = Path.Combine(dir, "stage-full");
            // A null base directory means a full package; yeni.dll exists only in the new tree, so
            // finding it proves the full zip was unpacked.
            PackageStager.Stage(verified, full, staging, null);
            Expect("Tam paket hazırlanır ve ağaç imzalı listeyle aynı",
                File.ReadAllText(Path.Combine(staging, "yeni.dll")) == "eklendi");

            string staging2 = Path.Combine(dir, "stage-delta");
            // With oldTree as base, unchanged sub/ortak.dll has to come from the base, and
            // silinecek.dll, absent from the signed list, must not appear.
            PackageStager.Stage(verified, delta, staging2, oldTree);
            Expect("Fark paketi tabanla birleşir, silinen dosya gelmez",
                File.Exists(Path.Combine(staging2, "sub", "ortak.dll")) &&
                !File.Exists(Path.Combine(staging2, "silinecek.dll")) && deltaCount == 2);

            string wrong = Path.Combine(dir, "baska.zip");
            // 4096 random bytes cannot match the size and SHA-256 recorded for the real full.zip.
            File.WriteAllBytes(wrong, RandomNumberGenerator.GetBytes(4096));
            Expect("SHA-256 uyuşmayan paket reddedilir", Rejected(() =>
                PackageStager.VerifyPackageFile(wrong, good.Package.Size, good.Package.Sha256)));

            string evil = Path.Combine(dir, "evil.zip");
            using (var z = ZipFile.Open(evil, ZipArchiveMode.Create))
            {
                // The entry name climbs two directories above the staging target.
                using var sw = new StreamWriter(z.CreateEntry("../../kotu.dll").Open());
                sw.Write("x");
            }
            Expect("Zip-slip girdisi reddedilir", Rejected(() =>
                PackageStager.Stage(verified, evil, Path.Combine(dir, "stage-evil"), null)));

            // Paket içindeki bir dosyanın içeriği değiştirilir; imzalı listeyle
            // uyuşmadığı için hazırlama reddedilmeli.
            string tampered = Path.Combine(dir, "tampered.zip");
            File.Copy(full, tampered);
            using (var z = ZipFile.Open(tampered, ZipArchiveMode.Update))
            {
                // Deleting the entry first leaves exactly one entry with this name, now holding
                // "kotu" instead of "yeni".
                z.GetEntry("Galvotec.Pos.Server.dll")!.Delete();
                using var sw = new StreamWriter(z.CreateEntry("Galvotec.Pos.Server.dll").Open());
                sw.Write("kotu");
            }
            Expect("Paket içinde değiştirilmiş dosya reddedilir (imzalı liste)", Rejected(() =>
                PackageStager.Stage(verified, tampered, Path.Combine(dir, "stage-t"), null)));

            File.WriteAllText(Path.Combine(dir, "bundle.exe"), "imzasiz");
            // A text file has no Authenticode signature; Verify reports failure by returning false
            // rather than throwing, so Rejected is not used.
            Expect("İmzasız bundle reddedilir (Authenticode)",
                !new WindowsAuthenticodeVerifier().Verify(Path.Combine(dir, "bundle.exe"), out _));
        }
        finally
        {
            // The seed is zeroed even when a case throws, and an IOException while deleting the
            // directory is swallowed so cleanup does not replace the result.
            CryptographicOperations.ZeroMemory(seed);
            try { Directory.Delete(dir, recursive: true); } catch (IOException) { }
        }

        Console.WriteLine($"Öz test: {pass} geçti, {fail} kaldı.");
        // Exit code 1 on any single failure.
        return fail == 0 ? 0 : 1;
    }
}
