/*
 * Signs one XML element from the command line and reports every outcome on the console and in
 * Ca_Resultado.txt in the current directory. Main checks for five arguments, the "-sign" flag and
 * that both input files exist. It then copies the first "doda" element into its own document and
 * signs it with an enveloped RSA-SHA256 signature, using a private key decrypted from the
 * password-protected key file. The signature is inserted back into that element of the original
 * document, which is written to the output path.
 */
using BC = Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace XMLSignature
{
	class Program
	{

		static void Main(string[] args)
		{

			bool uso = false;

            // Each outcome rewrites this file through File.CreateText, so it holds only the
            // message from the latest run.
            String rutaArchivoResultado = Directory.GetCurrentDirectory() + @"\" + "Ca_Resultado.txt";

			// Any count other than five sets uso; the usage text is then printed at the end of
			// Main.
			if (args.Length == 5)
			{

				String parametro = args[0];
				String xmlOriginal = args[1];
				String xmlDestino = args[2];
				String rutaLlave = args[3];
				String contrasenaLlave = args[4];

				// The comparison is exact and case-sensitive, so "-SIGN" gets the usage message.
				if (!parametro.Equals("-sign"))
				{
					Console.ForegroundColor = ConsoleColor.DarkRed;
					Console.WriteLine("Favor de ingresar los parametros correctos.");
					Console.WriteLine("Uso: XMLSignature.exe -sign xmlSinFirmar.xml xmlFirmado.xml archivo.key contrasenakey");

					using (StreamWriter sw = File.CreateText(rutaArchivoResultado))
					{
                        sw.WriteLine("Favor de ingresar los parametros correctos.");
                        sw.WriteLine("Uso: XMLSignature.exe -sign xmlSinFirmar.xml xmlFirmado.xml archivo.key contrasenakey");
                    }
				}
				else if (!File.Exists(xmlOriginal))
				{

					Console.ForegroundColor = ConsoleColor.DarkRed;
					Console.WriteLine("El archivo XML no existe, favor de verificar.");


                    using (StreamWriter sw = File.CreateText(rutaArchivoResultado))
                    {
                        sw.WriteLine("El archivo XML no existe, favor de verificar.");
                    }
				}
				else if (!File.Exists(rutaLlave))
				{

					Console.ForegroundColor = ConsoleColor.DarkRed;
					Console.WriteLine("El archivo .key no existe, favor de verificar.");

                    using (StreamWriter sw = File.CreateText(rutaArchivoResultado))
                    {
                        sw.WriteLine("El archivo .key no existe, favor de verificar.");
                    }
				}
				else
				{
					//Creando el documento XML
					XmlDocument doc = new XmlDocument();

					try
					{
						doc.Load(xmlOriginal);

						XmlNodeList nodeListDoda = doc.DocumentElement.GetElementsByTagName("doda");

						// When there is no "doda" element, Item(0) is null and the dereference
						// throws; the general catch then reports it as an invalid XML structure.
						String xmlDoda = nodeListDoda.Item(0).OuterXml;
						Console.WriteLine(xmlDoda);

						XmlDocument docDoda = new XmlDocument();
						// Parsing the element's markup on its own makes "doda" the root, so the
						// empty Reference URI below covers only that element and not the whole
						// input file.
						docDoda.LoadXml(xmlDoda);
						Console.WriteLine(docDoda.InnerText);
						Console.WriteLine("---------------------------------------------------------------------------------------------");

						SignedXml signedXml = new SignedXml(docDoda);

						byte[] ArchivoKey = File.ReadAllBytes(rutaLlave);
                    
						// A wrong password makes BouncyCastle throw InvalidCipherTextException,
						// which has its own message. A key that is not RSA fails this cast and
						// ends in the general catch.
						var llavePrivada = (Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)BC.PrivateKeyFactory.DecryptKey(contrasenaLlave.ToCharArray(), ArchivoKey);

						RSA key = BC.DotNetUtilities.ToRSA(llavePrivada);

						//Signing Key
						signedXml.KeyInfo = new KeyInfo();
						// Embedding the public modulus and exponent in KeyInfo lets a verifier
						// check the signature using only the output file.
						signedXml.KeyInfo.AddClause(new RSAKeyValue(key));
						signedXml.SigningKey = key;

						//Signing algorithms
						signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
						signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

						//Reference
						Reference reference = new Reference("");	

						//Transformations
						reference.AddTransform(new XmlDsigEnvelopedSignatureTransform(true));

						//Digest alorithm
						reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
						// With the enveloped transform, the Signature element is dropped before
						// digesting during verification, so it can sit inside the signed "doda"
						// element.
						signedXml.AddReference(reference);

						//Compute signature
						signedXml.ComputeSignature();

						Console.WriteLine(signedXml.GetXml().OuterXml);

						//Signature export to XML
						XmlNode nodeDestino = doc.ImportNode(signedXml.GetXml(), true);

						// The signature becomes the last child of the first "doda" element.
						doc.DocumentElement.GetElementsByTagName("doda").Item(0).AppendChild(nodeDestino);

						String xmlSigned = doc.OuterXml;

						File.WriteAllText(xmlDestino, xmlSigned);

						using (StreamWriter sw = File.CreateText(rutaArchivoResultado))
						{
							sw.WriteLine("Documento XML firmado con éxito!");
						}

						Console.ForegroundColor = ConsoleColor.Green;
						Console.WriteLine("Documento XML firmado con éxito!");
					}
					catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
					{
						Console.ForegroundColor = ConsoleColor.DarkRed;
						Console.WriteLine("La constraseña del archivo key es inválida, favor de verificar.");

						using (StreamWriter sw = File.CreateText(rutaArchivoResultado))
						{
							sw.WriteLine("La constraseña del archivo key es inválida, favor de verificar.");
						}
					}
					catch (Exception e)
					{
						Console.ForegroundColor = ConsoleColor.DarkRed;
						Console.WriteLine("La estructura del archivo XML es inválida, favor de verificar." + "\n" + e);

						using (StreamWriter sw = File.CreateText(rutaArchivoResultado))
						{
							sw.WriteLine("La estructura del archivo XML es inválida, favor de verificar." + "\n" + e);
						}
					}
				}

			}
			else
			{
				uso = true;
			}



			if (uso)
			{
				Console.ForegroundColor = ConsoleColor.DarkRed;
				Console.WriteLine("Favor de ingresar los parametros correctos.");
				Console.WriteLine("Uso: XMLSignature.exe -sign xmlSinFirmar.xml xmlFirmado.xml archivo.key contrasenakey");

                using (StreamWriter sw = File.CreateText(rutaArchivoResultado))
                {
                    sw.WriteLine("Favor de ingresar los parametros correctos.");
                    sw.WriteLine("Uso: XMLSignature.exe -sign xmlSinFirmar.xml xmlFirmado.xml archivo.key contrasenakey");
                }
            }

			// Resets the console colour that the error and success branches changed.
			Console.ForegroundColor = ConsoleColor.White;

		}

		/// <summary>
		/// Wraps the expression in an XPath element and loads it as the transform's inner XML,
		/// giving a transform that can be added to a Reference.
		/// </summary>
		static private XmlDsigXPathTransform CreateXPathTransform(string XPathString)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement xPathElem = doc.CreateElement("XPath");

			xPathElem.InnerText = XPathString;

			XmlDsigXPathTransform xPathTransform = new XmlDsigXPathTransform();
			xPathTransform.LoadInnerXml(xPathElem.SelectNodes("."));

			return xPathTransform;
		}
	}
}
