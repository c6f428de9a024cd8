/*
 * Runs the signing program as a separate Mono process in a fresh temporary directory, then checks
 * what it leaves behind. Ejecutar writes the key and the input XML and starts the program, Args
 * builds its command line, and Resultado reads the first status line of Ca_Resultado.txt.
 * FirmaValida checks a signature again with the same key. One test checks that the first doda is
 * signed, that its signature breaks when the content is edited, and that the second doda stays
 * unsigned; the other checks each error message and that no output file appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace XMLSignature.Tests
{
	public class ProgramTests
	{
		// A fixed 1024-bit RSA key, encrypted PKCS#8 in DER form (PBES2, 3DES), password "secreto".
		const string LlaveBase64 = "MIIC1DBOBgkqhkiG9w0BBQ0wQTApBgkqhkiG9w0BBQwwHAQIap9dEN2MRMgCAggAMAwGCCqGSIb3DQIJBQAwFAYIKoZIhvcNAwcECNoyqihJ3QBsBIICgAMYDZPfIk8GLocM54KHG500+9o1zCaprGp8WAnh/wOJ52quDIQIP5NHqinWU13wv8FTJLaX1tokFgFJn6RfXPYxOXdl7AyG6wxIBWc9jtWHCVDugQbS7d1wlHN7zUHwtNVq8Tyz8u/57MNhDnvkpxby2HdYNpmhMRSubkzc6sS36qhXWpe4wugqjgt8Nmn6nfehShI0Q4m44ujZ7vdkes7e3vj/WhWzpUtiXfANQP4qclld2rduU8dH6DxEAK15P/nrYrYPIOSEYwED4dGq8LUjbH4cyLLcnr8+NtW19uKJMatJLz8ng+DgtpYqhDYuSp7xgOG6W/fEdtkDNA5yC2vWIUjGF5bfIPsX53FzO3Ivmc3ovNuKiSYeymR6Zb3YwYIcADl2HJJS0RaYegb3/sKySBf6UcPrdsFD84VvirSyrJAYPHdM035vBDxm+C7+j/5PM0GL35ge2C09ni9VqpjOkBJPKncFTJuPzI/hP8WPukY8r2OHWahwyfS1EqreGcIUmTXb3FYxpdJUr5p3Kt/RU6LEmgmvUyqhQX95Gx6z2YQxx3igUSAqQNtFWT/qcjzlCPvuDww+EOfkHtf05U1Gyvs5zXxCiV9hpRphBeRpI6rDzws0iZDylf7EOLX+r59A89FpDIlWAi21saZ9htXaC/D2ZfyGWPBbIsHViZZXpkEMf1Sh93ugby8zSbZVGMrMts4w0p/60iQo3FlOByeO9wWgayDMQMpgm6qn57bkxsWswl6uLdq8p8li0mEkyiXSwF373M6A6CR4YiN94ZgOIGf6VwVU/Qp8ysZkFXrawkP+mdcc3+Et3aFHf/YTRVbSUqpUTnPELUbv2lDtb9E=";

		/// <summary>
		/// Decoded once and used on both sides: it is written out as archivo.key for the program
		/// and imported by FirmaValida, so signing and checking share one key.
		/// </summary>
		static readonly byte[] Llave = Convert.FromBase64String(LlaveBase64);

		// The configuration folder (Debug, Release) of this test build names the program's as well.
		static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
			"../../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/XMLSignature.exe"));

		// Runs XMLSignature.exe under Mono in a fresh directory holding archivo.key and the given
		// xmlSinFirmar.xml (none when null); returns that directory.
		static string Ejecutar(string? xml, params string[] args)
		{
			// Each run gets its own directory, so files from one case can't affect another; the
			// directories are not removed afterwards.
			string dir = Directory.CreateTempSubdirectory("xmlsig").FullName;
			File.WriteAllBytes(Path.Combine(dir, "archivo.key"), Llave);
			if (xml != null)
				File.WriteAllText(Path.Combine(dir, "xmlSinFirmar.xml"), xml);

			// Standard output is drained with ReadToEnd before WaitForExit, so the child can't
			// stall on a full pipe.
			var psi = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true };
			psi.ArgumentList.Add(Exe);
			foreach (string a in args)
				psi.ArgumentList.Add(a);
			// With MONO_IOMAP set to all, Mono ignores differences in case and path separators in
			// file names.
			psi.Environment["MONO_IOMAP"] = "all";
			using (Process p = Process.Start(psi)!)
			{
				p.StandardOutput.ReadToEnd();
				p.WaitForExit();
			}
			return dir;
		}

		// The five arguments of a signing run, with one of them changed where a case needs it.
		static string[] Args(string op = "-sign", string llave = "archivo.key", string clave = "secreto") =>
			new[] { op, "xmlSinFirmar.xml", "xmlFirmado.xml", llave, clave };

		/// <summary>
		/// Only the first line is compared, and the read throws if the program wrote no result
		/// file.
		/// </summary>
		static string Resultado(string dir) => File.ReadAllLines(Path.Combine(dir, "Ca_Resultado.txt"))[0];

		static bool FirmaValida(XmlDocument doda)
		{
			using RSA rsa = RSA.Create();
			// The count of bytes read is discarded.
			rsa.ImportEncryptedPkcs8PrivateKey("secreto", Llave, out _);
			var signedXml = new SignedXml(doda);
			// Uses the first Signature element found anywhere in the document; with none, the
			// lookup yields null and loading fails.
			signedXml.LoadXml((XmlElement)doda.GetElementsByTagName("Signature")[0]!);
			// Checks both the reference digests and the signature value against the key, so
			// altered content makes this false.
			return signedXml.CheckSignature(rsa);
		}

		[Fact]
		public void FirmaElPrimerDoda()
		{
			// Two sibling doda elements show whether the program signs only the first one.
			string dir = Ejecutar("<r><doda><a>1</a></doda><doda><a>2</a></doda></r>", Args());

			Assert.Equal("Documento XML firmado con éxito!", Resultado(dir));
			var firmado = new XmlDocument();
			firmado.Load(Path.Combine(dir, "xmlFirmado.xml"));
			XmlNodeList dodas = firmado.GetElementsByTagName("doda");

			// The first doda is checked in a document of its own, as the program signed it.
			var doda = new XmlDocument();
			doda.LoadXml(dodas[0]!.OuterXml);
			Assert.True(FirmaValida(doda));
			// Editing a value after signing must invalidate the digest, which shows the content is
			// covered by the signature.
			doda.GetElementsByTagName("a")[0]!.InnerText = "9";
			Assert.False(FirmaValida(doda));

			Assert.Empty(((XmlElement)dodas[1]!).GetElementsByTagName("Signature"));
		}

		[Fact]
		public void InformaCadaError()
		{
			const string uso = "Favor de ingresar los parametros correctos.";
			// Each case gives the input XML (null writes no file), the arguments and the expected
			// first result line.
			var casos = new (string? xml, string[] args, string esperado)[]
			{
				(null, new string[0], uso),
				("<r><doda/></r>", Args(op: "-firmar"), uso),
				(null, Args(), "El archivo XML no existe, favor de verificar."),
				("<r><doda/></r>", Args(llave: "otra.key"), "El archivo .key no existe, favor de verificar."),
				("<r><doda/></r>", Args(clave: "incorrecta"), "La constraseña del archivo key es inválida, favor de verificar."),
				("<r><otro/></r>", Args(), "La estructura del archivo XML es inválida, favor de verificar."),
			};

			foreach (var (xml, args, esperado) in casos)
			{
				string dir = Ejecutar(xml, args);
				Assert.Equal(esperado, Resultado(dir));
				// No case that fails may produce a signed file.
				Assert.False(File.Exists(Path.Combine(dir, "xmlFirmado.xml")));
			}
		}
	}
}
