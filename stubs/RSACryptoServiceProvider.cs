// Stand-in for the machine key container of the Windows CSP, which Mono cannot persist for a
// key marked non-exportable. Built only where the target is not Windows: each container is
// one file in MachineKeys under the common application data folder, and the private half
// never leaves it but through SignData.
using System;
using System.IO;

namespace System.Security.Cryptography {
	internal sealed class RSACryptoServiceProvider : IDisposable {
		private readonly RSA key;
		private readonly string path;

		public RSACryptoServiceProvider(int dwKeySize, CspParameters parameters) {
			path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MachineKeys", parameters.KeyContainerName);
			// Mono's RSA.Create ignores a key size set after it; the constructor's argument does not.
			key = (RSA)CryptoConfig.CreateFromName("RSA", dwKeySize);
			if (File.Exists(path))
				key.FromXmlString(File.ReadAllText(path));
		}

		public bool PersistKeyInCsp {
			set {
				if (value && !File.Exists(path))
					File.WriteAllText(path, key.ToXmlString(true));
			}
		}

		public RSAParameters ExportParameters(bool includePrivateParameters) {
			if (includePrivateParameters)
				throw new CryptographicException("Key not valid for use in specified state.");
			return key.ExportParameters(false);
		}

		public byte[] SignData(byte[] buffer, object halg) {
			foreach (HashAlgorithmName name in new[] { HashAlgorithmName.SHA1, HashAlgorithmName.SHA256, HashAlgorithmName.SHA384, HashAlgorithmName.SHA512 })
				if (CryptoConfig.MapNameToOID(name.Name) == halg as string)
					return key.SignData(buffer, name, RSASignaturePadding.Pkcs1);
			throw new CryptographicException("Unknown hash algorithm.");
		}

		public void Dispose() {
			key.Dispose();
		}
	}
}
