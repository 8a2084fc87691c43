/*
 * Provides the signing, verification, certificate-reading and Base64 and XML helpers that relay
 * commands build on. Each card operation goes through a ShareData object, which supplies the
 * encryption component, the PIN dialog, the IC card access window and a certificate cache. Sign
 * and GetCertificate work the same way. If ShareData holds no PIN yet, a PIN dialog comes first.
 * The card operation then runs in a loop that, on a ComponentException, reports the error, reopens
 * the PIN dialog and retries, until it succeeds or the user cancels, which clears the PIN and
 * returns null. The dialog outcome goes into the status field, which GetStatus reports once and
 * then resets, and the encryption field is refreshed from ShareData at the start of Sign, Verify
 * and GetCertificate. The parameterless SaveCert reads that field, so it only works after one of
 * those methods has set it.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using log4net;
using jp.@or.telredor.ebidfw.common.exception;
using jp.@or.telredor.ebidfw.common.utility;
using jp.@or.telredor.ebidfw.common.utility.xml;
using jp.@or.telredor.ebidfw.common.utility.crypto;
using jp.@or.telredor.ebidfw.relay.util;
using jp.@or.telredor.ebidfw.relay.exception;
using jp.@or.telredor.ebidfw.relay.ui;
using Encoder = jp.@or.telredor.ebidfw.common.utility.Encoder;
namespace jp.or.telredor.ebidfw.relay.command
{
	///------------------------------------------------------------------------
	/// <summary>
	/// Dhg-Jt@VX{bZ[WĂ܂B
	/// @Vblg
	/// </summary>
	/// <remarks>
	/// @\:
	/// @E{ZpfWbNo͗̓obNXN
	/// </remarks>
	///  NAME     DATE       MEMO
	///------------------------------------------------------------------------
	public class EbDefaultCommand
	{
		/// <summary>
		/// ʏ폈ԃXe[^X
		/// </summary>
		public static readonly int StatusNone = 10;

		/// <summary>
		/// Scbgx[XX
		/// </summary>
		public static readonly int StatusPinDialogOK = 11;

		/// <summary>
		/// Scbgx[XuLZvXe[^X
		/// </summary>
		public static readonly int StatusPinDialogCancel = 12;

		/// <summary>
		/// Selectors for the switch in Sign. 0 signs the raw bytes, 1 and 3 build signed data
		/// through the crypto-message-syntax object, and 2 builds it for a caller-given ID. 4 signs
		/// with the applet-local key, and 5 creates an applet-local key pair, embeds its public key
		/// and signs with the card.
		/// </summary>
		public const int SignTypeNormal = 0;
		public const int SignTypeXml = 1;
		public const int SignTypeXmlOriginal = 2;
		public const int SignTypeXmlMulti = 3;
		public const int SignTypeAppletLocal = 4;
		public const int SignTypeXmlForRandomKey = 5;

		//////////////////////////////////////////////
		// Ri[h
		//////////////////////////////////////////////
		//ʒuoԍ
		private jp.co.caltetix.ome.component.utility.MethodCodeFactroy methodCodeFactory = jp.co.caltetix.ome.component.utility.MethodCodeFactroy.GetInstance(typeof(EbDefaultCommand));
		//萔
		/// <summary>
		/// ptGR[fBO
		/// </summary>
		internal static readonly string DefaultEnc = "UTF-8";

		/// <summary>
		/// Gױ蒲pX
		/// </summary>
		internal static readonly string RetErr = "-1";

		/// <summary>
		/// tH[}bg
		/// </summary>
		internal static readonly string DateFormat = "yyyy-MM-dd HH:mm:ss,fff";

		/// <summary>
		/// NXR[h
		/// </summary>
		private static readonly string ClassName = "EbDefaultCommand"; 

		/// <summary>
		/// o[W
		/// </summary>
		private static readonly string Version = "1.0";

		/// <summary>
		/// N_R[h
		/// </summary>
		private static readonly string ClassCode = "001";

		/// <summary>
		/// ̏
		/// </summary>
		internal int status = StatusNone;

		//////////////////////////////////////////////
		// Cx[g
		//////////////////////////////////////////////
		/// <summary>
		/// O@\摜o͗p̃NXC[^[tF[XB
		/// </summary>
		private ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		//bOtOtO
		/// <summary>
		/// ebOt
		/// </summary>
		internal bool debugFlag = false;

		//CX^X
		/// <summary>
		/// {ZpfWbNߙh
		/// </summary>
		internal EbUsefulEncryption encryption = null;
		/// <summary>
		/// AvbgJÁh
		/// </summary>
		internal EbAppletLocalEncryptionUtils appletLocalEncryptionUtils = null;

		//\bh
		///------------------------------------------------------------------------
		/// <summary>
		/// \bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argShareData">ۑf[^</param>
		public virtual void  Init(ShareData argShareData)
		{
			// The debug flag is read from ShareData only here, so until Init runs DebugPrintln
			// stays silent, because debugFlag starts out false.
			this.debugFlag = argShareData.IsDebugMode();
			DebugPrintln(ClassName + " Ver " + Version);
			DebugPrintln("Init .........");
		}

		///------------------------------------------------------------------------
		/// <summary>
		/// JۂɌo͂\bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argData">vL̃f[^</param>
		/// <param name="argShareData">ۑf[^</param>
		/// <param name="argSignType">C^Cv</param>
		/// <returns>}[N</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		internal byte[] Sign(byte[] argData, ShareData argShareData, int argSignType)
		{
			// Passes an empty ID. Only SignTypeXmlOriginal reads the ID, and its null check lets
			// the empty string through, so through this overload that type reaches
			// GetOriginalSignedData with an empty ID.
			return Sign(argData, argShareData, argSignType, "");
		}

		///------------------------------------------------------------------------
		/// <summary>
		/// JۂɌo͂\bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argData">vL̃f[^</param>
		/// <param name="argShareData">ۑf[^</param>
		/// <param name="argSignType">C^Cv</param>
		/// <param name="argId">IDi͘a11oXbgp2ȍ~ɑΉ\XbgIDj</param>
		/// <returns>}[N</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal virtual byte[] Sign(byte[] argData, ShareData argShareData, int argSignType, String argId)
		{
			// The type list and method name identify this overload to methodCodeFactory, which
			// turns them into the method code recorded in every exception built in this method.
			System.Type[] classTypes = new System.Type[] {typeof(byte[]), typeof(ShareData), typeof(int), typeof(string)};
			string methodName = "Sign";

			DebugPrintln(ClassName + " Sign..........");

			// signedData is returned only after the loop breaks on a successful sign, and stays
			// null on the cancel path. dataWithPublicKey holds the input with the generated public
			// key inserted, and only the two random-key branches use it.
			byte[] signedData = null;
			byte[] dataWithPublicKey = null;
			//p
			EbPublicKeyUtils publicKeyUtils = new EbPublicKeyUtils();

			// The outer handlers pass an AppsRuntimeException through unchanged and wrap any other
			// escaping exception as an unknown cause with point code 04.
			try
			{
				//{ZpfWbNޔ
				encryption = argShareData.GetUsefulEncryption();

				//PIN\݂Ȃ̂ŁAScD
				bool isRetryScan = true;
				// The dialog is shown only when ShareData holds no PIN yet. With a PIN already
				// cached, isRetryScan stays true, the status is left as it was and the loop signs
				// at once.
				if (!argShareData.IsPinNo())
				{
					DebugPrintln(ClassName + " PIN入力初回");
					//Scbgo͗p_CAO\
					isRetryScan = OpenPinInputDialog(argShareData);
					// Accepting the PIN sets the OK status, then SaveCert(ShareData) reads and
					// caches the certificate, re-prompting for the PIN on card errors. A false
					// result from it means the user cancelled one of those prompts, so the status
					// becomes cancel and the loop below returns null.
					if (isRetryScan)
					{
						SetStatus(StatusPinDialogOK);
						//ؖobN
						isRetryScan = SaveCert(argShareData);
						if (isRetryScan)
						{
							SetStatus(StatusPinDialogOK);
						}
						else
						{
							SetStatus(StatusPinDialogCancel);
						}
					}
					else
					{
						SetStatus(StatusPinDialogCancel);
					}
				}

				//ȍ~PIN\݁iXLbvȂanj
				while (true)
				{
					// Checked on the first pass and after every failed attempt. A false flag means
					// the user cancelled a PIN prompt, so the cached PIN is cleared, which forces
					// a new prompt on the next call, and null is returned instead of signed bytes.
					if (!isRetryScan)
					{
						DebugPrintln("PINの入力がキャンセルされました。");
						argShareData.ClearPinNo();
						SetStatus(StatusPinDialogCancel);
						return null;
					}

					try
					{
						// SignTypeNormal, SignTypeXml, SignTypeXmlMulti and
						// SignTypeXmlForRandomKey open the IC card window right before the card
						// call and close it right after. The finally block closes it again on
						// every exit, so a throw in between still closes the window.
						switch(argSignType)
						{
							/////////////////////////////////////////////////////
							//byteof[^ɑ΂鉿igjێ
							///////////////////////////////////////////////////
							case SignTypeNormal:
								argShareData.OpenIcCardAccessWindow();

								// Signs the raw bytes directly through the encryption component,
								// without the message-syntax object that the XML types go through.
								signedData = encryption.Sign(argData);

								argShareData.CloseIcCardAccessWindow();
								break;

								///////////////////////////////////////////////////
								//@XLbvPbgiugOʓIɃfBeB󂯎鏈goj
								//AappendChild[gpKv
								///////////////////////////////////////////////////
							case SignTypeXml:
								argShareData.OpenIcCardAccessWindow();

								// InitSign takes the data and must come before the call that
								// produces the signed bytes, here and in every other
								// message-syntax branch.
								encryption.GetCryptoMessageSyntax().InitSign(argData);

								signedData = encryption.GetCryptoMessageSyntax().GetSignedData();

								argShareData.CloseIcCardAccessWindow();
								break;

								///////////////////////////////////////////////////
								//Ao[WXLbvPbgiugOʓIɃfBeB󂯎鏈goj
								//AappendChild[gpKv
								///////////////////////////////////////////////////
							case SignTypeXmlMulti:
								argShareData.OpenIcCardAccessWindow();

								encryption.GetCryptoMessageSyntax().InitSign(argData);

								// Set up the same way as SignTypeXml, but the bytes come from
								// GetMultiSignedData instead of GetSignedData.
								signedData = encryption.GetCryptoMessageSyntax().GetMultiSignedData();

								argShareData.CloseIcCardAccessWindow();
								break;

								///////////////////////////////////////////////////
								//**** Ap ****
								///////////////////////////////////////////////////
							case SignTypeXmlForRandomKey:
								DebugPrintln("アプレット内署名[公開鍵作成開始]............");

								// Key-pair creation has its own handler, so a failure there is
								// reported with point code 04 and an unknown cause before any card
								// access. The resulting AppsRuntimeException then passes unchanged
								// through both outer handlers.
								try
								{
									//AvbgJÁAvpEXLAJg
									appletLocalEncryptionUtils = argShareData.ExecGetAppletLocalEncryption();
									// The key pair stays in appletLocalEncryptionUtils on this
									// instance. SignTypeAppletLocal later reads its public key
									// from there, and only this branch assigns that field.
									appletLocalEncryptionUtils.GenerateKeyPair();
								}
								catch (Exception ex)
								{
									AppsExceptionFactory e = new AppsExceptionFactory();
									e.SetClassCode(ClassCode);
									e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
									e.SetPointCode("04");
									e.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
									e.SetCause(ex);
									throw e.CreateAppsRuntimeException();
								}

								DebugPrintln("アプレット内署名[公開鍵作成終了]............");

								DebugPrintln("乱数署名に公開鍵を付加.........");
								// Converts the BouncyCastle public key to a .NET PublicKey. The
								// SubjectPublicKeyInfo supplies the algorithm OID, the encoded
								// algorithm parameters and the raw key bits, and the last two are
								// each wrapped as AsnEncodedData under that OID.
								SubjectPublicKeyInfo spkInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(appletLocalEncryptionUtils.GetPublicKey());
								Oid spkOid = new Oid(spkInfo.AlgorithmID.Algorithm.Id);
								AsnEncodedData keyParameters = new AsnEncodedData(spkOid, spkInfo.AlgorithmID.Parameters.GetEncoded());
								AsnEncodedData key = new AsnEncodedData(spkOid, spkInfo.PublicKeyData.GetBytes());
								PublicKey pubKey = new PublicKey(spkOid, keyParameters, key);
								// The document that gets signed is this copy with the public key
								// embedded, not argData itself.
								dataWithPublicKey = publicKeyUtils.AddEncodedPublicKeyToRandomSignDocument(argData, pubKey);

								argShareData.OpenIcCardAccessWindow();

								encryption.GetCryptoMessageSyntax().InitSign(dataWithPublicKey);

								signedData = encryption.GetCryptoMessageSyntax().GetSignedData();

								argShareData.CloseIcCardAccessWindow();
								break;

								///////////////////////////////////////////////////
								//@XLbvPbgiugOʓIɃfBeB󂯎鏈goj
								//SignTypeXmlԂɈ͈ɏォ\
								///////////////////////////////////////////////////
							case SignTypeXmlOriginal:
								// Unlike the other message-syntax branches, InitSign runs before
								// the ID check and before the card window opens. A null ID
								// therefore fails with point code 01 after InitSign but without
								// any card access.
								encryption.GetCryptoMessageSyntax().InitSign(argData);

								if (argId == null)
								{
									AppsExceptionFactory e = new AppsExceptionFactory();
									e.SetClassCode(ClassCode);
									e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
									e.SetPointCode("01");
									e.SetCauseCode(AppsExceptionFactory.ErrorCodeNotFoundSignTypeXmlOriginal);
									throw e.CreateAppsRuntimeException();
								}
							
								argShareData.OpenIcCardAccessWindow();

								signedData = encryption.GetCryptoMessageSyntax().GetOriginalSignedData(argId);

								argShareData.CloseIcCardAccessWindow();
								break;

								///////////////////////////////////////////////////
								//@AvbgϏ
								///////////////////////////////////////////////////
							case SignTypeAppletLocal:

								// Repeats the public-key conversion of SignTypeXmlForRandomKey,
								// but signs with the applet-local key and never opens the card
								// window. It depends on appletLocalEncryptionUtils having been set
								// by an earlier SignTypeXmlForRandomKey call on the same instance.
								DebugPrintln("乱数署名に公開鍵を付加.........");
								spkInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(appletLocalEncryptionUtils.GetPublicKey());
								spkOid = new Oid(spkInfo.AlgorithmID.Algorithm.Id);
								keyParameters = new AsnEncodedData(spkOid, spkInfo.AlgorithmID.Parameters.GetEncoded());
								key = new AsnEncodedData(spkOid, spkInfo.PublicKeyData.GetBytes());
								pubKey = new PublicKey(spkOid, keyParameters, key);
								dataWithPublicKey = publicKeyUtils.AddEncodedPublicKeyToRandomSignDocument(argData, pubKey);

								DebugPrintln("アプレット内署名開始.........");
								//elogN__
								EbXMLDomSignatureGenerator signatureGenerator = new EbXMLDomAppletLocalSignatureGenerator(appletLocalEncryptionUtils, argShareData.GetAlgorithmUtils());
								// The generator signs the key-embedded document with an empty
								// second argument, and the encoded signature becomes the returned
								// bytes.
								var signature = signatureGenerator.GenerateSignature(dataWithPublicKey, "");
								signedData = signature.GetEncoded();
								break;

							// An unknown sign type throws with point code 02 before any card
							// access. Because the result is an AppsRuntimeException, it bypasses
							// the retry handler below.
							default:
								AppsExceptionFactory e1 = new AppsExceptionFactory();
								e1.SetClassCode(ClassCode);
								e1.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
								e1.SetPointCode("02");
								e1.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedSpecifySignType);
								throw e1.CreateAppsRuntimeException();
						}
						// Reached only after a branch succeeds. It leaves the retry loop so the
						// certificate can be cached below.
						break;

					}
					catch (AppsRuntimeException)
					{
						throw;
					}
					catch (ComponentException ce)
					{
						argShareData.CloseIcCardAccessWindow();
						AppsExceptionFactory e = new AppsExceptionFactory();
						e.SetClassCode(ClassCode);
						e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
						e.SetPointCode("03");
						e.SetCause(ce);
						//eɂ茟؏ꍇꂪ͑
						//̂܂܏ꍇAXPbgʂ̎z𓾂Ă܂鉼\Ę_
						e.SetMethodType(AppsExceptionFactory.TypeSign);
						string e_mes = e.GetExceptionMessage();
						argShareData.ErrorMessage(e_mes);
						PrintMessage(e_mes, ce);

						//Scbgo͗p_CAO\
						isRetryScan = OpenPinInputDialog(argShareData);
						if (isRetryScan)
						{
							//ؖobN
							isRetryScan = SaveCert(argShareData);
						}
					}
					finally
					{
						//J\bhCXgAJn܂ܕC
						argShareData.CloseIcCardAccessWindow();
					}
				}// while

				// Runs only after a successful sign, since the cancel path has already returned.
				// It caches the encryption component's certificate in ShareData through the
				// overridable SaveCert.
				SaveCert(encryption.GetCertificate(), argShareData);
			}
			catch (AppsRuntimeException)
			{
				throw;
			}
			catch (Exception ex)
			{
				AppsExceptionFactory ape = new AppsExceptionFactory();
				ape.SetClassCode(ClassCode);
				ape.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				ape.SetPointCode("04");
				ape.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
				ape.SetCause(ex);
				throw ape.CreateAppsRuntimeException();
			}
			return signedData;
		}

		///------------------------------------------------------------------------
		/// <summary>
		/// dҏؖo͂ؔ\bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argData">lD̃f[^</param>
		/// <param name="argShareData">ۑf[^</param>
		/// <param name="argRandom">QRBAdpC^Cpӂƍٔpӂ̘A</param>
		/// <returns>،</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal bool Verify(byte[] argData, ShareData argShareData, String argRandom)
		{
			// Always asks for certificate verification as well as the tamper check.
			return Verify(argData, argShareData, true, argRandom);
		}

		///------------------------------------------------------------------------
		/// <summary>
		/// dҏؖo͂ؔ\bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argData">lD̃f[^</param>
		/// <param name="argShareData">ۑf[^</param>
		/// <param name="argVerifyCert">mFiugWj@jif@HjIv</param>
		/// <param name="argRandom">QRBAdpC^Cpӂƍٔpӂ̘A</param>
		/// <returns>،</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal bool Verify(byte[] argData, ShareData argShareData, bool argVerifyCert, String argRandom)
		{
			System.Type[] classTypes = new System.Type[] {typeof(byte[]), typeof(ShareData), typeof(bool), typeof(string)};
			string methodName = "Verify";

			DebugPrintln(ClassName + " Verify.....");
			DebugPrintln(ClassName + " " + GetVerifyCertMessage(argVerifyCert));

			bool isVerified = false;
			List<XmlElement> certSigElementList = null;

			try
			{
				// Signature elements are pulled out before any card access. A document that cannot
				// be parsed, or has no SignedDocument element, fails with point code 01 and never
				// opens the window.
				certSigElementList = FindSignatureElement(argData);
			}
			catch (Exception ex)
			{
				AppsExceptionFactory e = new AppsExceptionFactory();
				e.SetClassCode(ClassCode);
				e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				e.SetPointCode("01");
				e.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToGetCertlist);
				e.SetCause(ex);
				throw e.CreateAppsRuntimeException();
			}

			try
			{
				//{ZpfWbNޔ
				encryption = argShareData.GetUsefulEncryption();

				// The finally block closes this window on every exit, even though the success path
				// also closes it explicitly.
				argShareData.OpenIcCardAccessWindow();

				//ؖ擾
				byte[] certificate = encryption.GetCertificate();

				// Init is called before the verifier is queried. The remote-verification check
				// below then picks which of the two verification paths runs.
				EbDocumentVerifier verifier = new EbDocumentVerifier(encryption, argShareData);
				verifier.Init(-1);

				// Remote certificate checking is used only when the caller asked for certificate
				// verification and the verifier reports remote checking as available. Otherwise
				// the message-syntax component verifies locally with the card certificate and the
				// same flag.
				if (argVerifyCert && verifier.IsRemoteVerifyMojCertificate())
				{
					//foؖؔ
					isVerified = verifier.VerifySignedData(argData);
					//@OʂSĂtOĂ邩؂B
					foreach (XmlElement certSigElement in certSigElementList)
					{
						// Each collected signature element is checked against argRandom. One
						// failure forces the result to false, and a later success cannot restore
						// it, though every element is still checked. With an empty list the result
						// is the VerifySignedData outcome alone.
						if (!verifier.VerifyCert(certSigElement, argRandom))
						{
							isVerified = false;
						}
					}
				}
				else
				{
					//؏s
					isVerified = encryption.GetCryptoMessageSyntax().VerifySignedData(argData, certificate, argVerifyCert);
				}

				// The certificate is cached even when verification returned false; only an
				// exception skips this step.
				SaveCert(certificate, argShareData);

				argShareData.CloseIcCardAccessWindow();
			}
			catch (AppsRuntimeException)
			{
				throw;
			}
			catch(ComponentException ce)
			{
				AppsExceptionFactory e = new AppsExceptionFactory();
				e.SetClassCode(ClassCode);
				e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				e.SetPointCode("02");
				e.SetCause(ce);
				//eɂ茟؏ꍇꂪ͑
				//̂܂܏ꍇAXPbgʂ̎z𓾂Ă܂鉼\Ę_
				e.SetMethodType(AppsExceptionFactory.TypeVerify);
				throw e.CreateAppsRuntimeException();
			}
			catch(Exception ex)
			{
				AppsExceptionFactory ape = new AppsExceptionFactory();
				ape.SetClassCode(ClassCode);
				ape.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				ape.SetPointCode("03");
				ape.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
				ape.SetCause(ex);
				throw ape.CreateAppsRuntimeException();
			}
			finally
			{
				//J\bhCXgAJn܂ܕC
				argShareData.CloseIcCardAccessWindow();
			}

			return isVerified;
		}

		///------------------------------------------------------------------------
		/// <summary>
		/// Ó\bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argData">Âp</param>
		/// <param name="argShareData">ۑf[^</param>
		/// <returns>Çp</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal byte[] Encrypt(string argData, ShareData argShareData)
		{
			throw new System.NotSupportedException("This method is Unsupported");
		}

		///------------------------------------------------------------------------
		/// <summary>
		/// \bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argData">Çp</param>
		/// <param name="argShareData">ۑf[^</param>
		/// <returns>Âp</returns>
		internal byte[] Decrypt(string argData, ShareData argShareData)
		{
			throw new System.NotSupportedException("This method is Unsupported");
		}

		///------------------------------------------------------------------------
		/// <summary>
		/// base64GɌ\bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argPlainData">ʏ̃f[^Xւ̃o[gLԂƌĂ΂\̂</param>
		/// <returns>base64GĂ镶</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal string Encode(byte[] argPlainData)
		{
			System.Type[] classTypes = new System.Type[] {typeof(byte[])};
			string methodName = "Encode";

			DebugPrintln(ClassName + " Encode.....");
			string base64Encoded = null;
			try
			{
				// Only EncoderException is wrapped, with point code 01; other exceptions from the
				// encoder propagate unchanged. The null and length checks below affect only debug
				// output, and a null result is returned as it is.
				base64Encoded = Encoder.Base64EncodeAsString(argPlainData);

				if (base64Encoded == null)
				{
					DebugPrintln(ClassName + " base64Encoded is null");
				}
				else
				{
					DebugPrintln(ClassName + " base64Encoded is not null");
					DebugPrintln(ClassName + " base64Encoded.length() = " + base64Encoded.Length);
				}
			}
			catch(EncoderException ex)
			{
				AppsExceptionFactory ape = new AppsExceptionFactory();
				ape.SetClassCode(ClassCode);
				ape.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				ape.SetPointCode("01");
				ape.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedEncode);
				ape.SetCause(ex);
				throw ape.CreateAppsRuntimeException();
			}

			return base64Encoded;
		}

		///------------------------------------------------------------------------
		/// <summary>
		/// base64RɃ`FbN\bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argEncodedData">V[PXvZXɂEBYʂp讑</param>
		/// <returns>ʏ̃f[^Xւ̃o[gLԂƌĂ΂\̂</returns>
		internal byte[] Decode(string argEncodedData)
		{
			System.Type[] classTypes = new System.Type[] {typeof(string)};
			string methodName = "Decode";

			DebugPrintln(ClassName + " Decode.....");
			byte[] base64Decoded = null;
			try
			{
				// Mirrors Encode: only EncoderException is wrapped with point code 01, and a null
				// decode result is returned unchanged after being logged.
				base64Decoded = Encoder.Base64Decode(argEncodedData);

				if (base64Decoded == null)
				{
					DebugPrintln(ClassName + " base64Decoded is null");
				}
				else
				{
					DebugPrintln(ClassName + " base64Decoded is not null");
					DebugPrintln(ClassName + " base64Decoded.length = " + base64Decoded.Length);
				}
			}
			catch(EncoderException ex)
			{
				AppsExceptionFactory ape = new AppsExceptionFactory();
				ape.SetClassCode(ClassCode);
				ape.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				ape.SetPointCode("01");
				ape.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedDecode);
				ape.SetCause(ex);
				throw ape.CreateAppsRuntimeException();
			}
			return base64Decoded;
		}

		///------------------------------------------------------------------------
		/// <summary>
		/// ؖ\bh
		/// </summary>
		/// <remarks>
		/// @\:
		/// @E{ZpfWbNon[h֐
		/// </remarks>
		///  NAME     DATE       MEMO
		///------------------------------------------------------------------------/// <param name="argShareData">ۑf[^</param>
		/// <returns>ؖ</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal byte[] GetCertificate(ShareData argShareData)
		{
			System.Type[] classTypes = new System.Type[] {typeof(ShareData)};
			string methodName = "GetCertificate";

			DebugPrintln(ClassName + " GetCertificate.....");
			byte[] certificate = null;
			try
			{
				//{ZpfWbNޔ
				encryption = argShareData.GetUsefulEncryption();

				//PIN\݂Ȃ̂ŁAScD
				bool isScan = true;
				// Uses the same PIN-first pattern as Sign, except that accepting the first dialog
				// does not cache the certificate separately; caching happens inside the loop after
				// the read succeeds.
				if (!argShareData.IsPinNo())
				{
					DebugPrintln(ClassName + " PIN入力初回");
					//Scbgo͗p_CAO\
					isScan = OpenPinInputDialog(argShareData);
					if (isScan)
					{
						SetStatus(StatusPinDialogOK);
					}
					else
					{
						SetStatus(StatusPinDialogCancel);
					}
				}

				//ȍ~PIN\݁iXLbvȂanj
				while (true)
				{
					if (!isScan)
					{
						DebugPrintln("PINの入力がキャンセルされました。");
						argShareData.ClearPinNo();
						SetStatus(StatusPinDialogCancel);
						return null;
					}

					try
					{
						argShareData.OpenIcCardAccessWindow();

						//ؖ擾
						certificate = encryption.GetCertificate();

						// The window is closed before SaveCert runs, so the caching step does not
						// hold the card window open. The finally block closes it again on every
						// exit.
						argShareData.CloseIcCardAccessWindow();

						// SaveCert is virtual and runs inside this try, so a ComponentException
						// from an override is handled like a card error and retried after a new
						// PIN prompt.
						SaveCert(certificate, argShareData);

						break;
					}
					catch (ComponentException ce)
					{
						argShareData.CloseIcCardAccessWindow();
						AppsExceptionFactory e = new AppsExceptionFactory();
						e.SetClassCode(ClassCode);
						e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
						e.SetPointCode("01");
						e.SetCause(ce);
						string e_mes = e.GetExceptionMessage();
						argShareData.ErrorMessage(e_mes);
						PrintMessage(e_mes, ce);

						//Scbgo͗p_CAO\
						isScan = OpenPinInputDialog(argShareData);
						if (isScan)
						{
							//ؖobN
							isScan = SaveCert(argShareData);
						}
					}
				}// while
			}
			catch (AppsRuntimeException)
			{
				throw;
			}
			catch (Exception ex)
			{
				AppsExceptionFactory ape = new AppsExceptionFactory();
				ape.SetClassCode(ClassCode);
				ape.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				ape.SetPointCode("02");
				ape.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
				ape.SetCause(ex);
				throw ape.CreateAppsRuntimeException();
			}
			finally
			{
				//J\bhCXgAJn܂ܕC
				argShareData.CloseIcCardAccessWindow();
			}
			return certificate;
		}
		#region Ap

		//////////////////////////////////////////
		// 𗘂\bh
		//////////////////////////////////////////
		/// <summary>
		/// Ԃ̎擾Ǝc̕ĂB
		/// </summary>
		/// <returns>݂̏</returns>
		internal int GetStatus()
		{
			// Reading the status resets it, so each dialog outcome is reported once. For example,
			// after a cancelled prompt the first call returns 12 and the next returns 10.
			int tmpStatus = status;
			status = StatusNone;
			return tmpStatus;
		}

		/// <summary>
		/// Ԃ̕ۑB
		/// </summary>
		/// <param name="argStatus">Ԃ</param>
		/// <seealso cref="StatusNone"/>
		/// <seealso cref="StatusPinDialogOK"/>
		/// <seealso cref="StatusPinDialogCancel"/>
		internal void SetStatus(int argStatus)
		{
			status = argStatus;
		}

		/// <summary>
		/// f[OpҏobWdlB
		/// </summary>
		/// <param name="argString">oW̕</param>
		internal void DebugPrintln(String argString)
		{
			// Nothing is logged until Init has set debugFlag from ShareData.
			if (!this.debugFlag)
			{
				return;
			}

			logger.Debug(argString);
		}
		#endregion

		//////////////////////////////////////////
		// \bh
		//////////////////////////////////////////
		#region
		/// <summary>
		/// ̃bZ[W̐擪Ɍw^O𗎂Ƃ
		/// </summary>
		/// <param name="argTagText">w^ONX</param>
		/// <param name="argArgData">bZ[W</param>
		/// <returns>w^OꂽbZ[W</returns>
		internal byte[] CombineXML(String argTagText, byte[] argArgData)
		{
			// Passes null as the second part, which the two-part overload drops. A null argArgData
			// therefore gives just the opening and closing tags.
			return CombineXML(argTagText, argArgData, null);
		}


		/// <summary>
		/// 2ȏbZ[Ww^OŕɌ鏈std
		/// </summary>
		/// <param name="argTagText">^Oplؕ</param>
		/// <param name="argData1">bZ[WP</param>
		/// <param name="argData2">bZ[WQ</param>
		/// <returns>bZ[W</returns>
		internal byte[] CombineXML(String argTagText, byte[] argData1, byte[] argData2)
		{
			// Null parts are left out of the list, so the byte-list overload never writes a null
			// array.
			List<byte[]> dataList = new List<byte[]>();

			if (argData1 != null)
			{
				dataList.Add(argData1);
			}

			if (argData2 != null)
			{
				dataList.Add(argData2);
			}

			return CombineXML(argTagText, dataList);
		}

		/// <summary>
		/// 2ȏbZ[Ww^OŕɌ鏈std
		/// </summary>
		/// <param name="argTagText">^Oplؕ</param>
		/// <param name="argBytesList">bZ[W</param>
		/// <returns>w^OꂽbZ[W</returns>
		internal byte[] CombineXML(String argTagText, List<byte[]> argBytesList)
		{
			// Writes the UTF-8 opening tag, then each part's bytes in list order, then the UTF-8
			// closing tag. Parts are copied as raw bytes with no escaping or re-encoding, so for
			// example tag A with parts <x/> and <y/> yields <A><x/><y/></A>.
			MemoryStream baos = null;
			try
			{
				baos = new MemoryStream();

				StringBuilder tagSb = new StringBuilder();

				//pw^Oǉ
				tagSb.Append("<").Append(argTagText).Append(">");
				byte[] openTag = System.Text.Encoding.GetEncoding(DefaultEnc).GetBytes(tagSb.ToString());
				baos.Write(openTag ,0 , openTag.Length);
				for (int i = 0; i < argBytesList.Count; i++)
				{
					baos.Write(argBytesList[i], 0, (argBytesList[i]).Length);
				}
				// Setting the length to zero lets the same builder be reused for the closing tag.
				tagSb.Length = 0;
				tagSb.Append("</").Append(argTagText).Append(">");
				byte[] closeTag = System.Text.Encoding.GetEncoding(DefaultEnc).GetBytes(tagSb.ToString());
				baos.Write(closeTag ,0 , closeTag.Length);
				return baos.ToArray();
			}
			finally
			{
				//C创鎮
				if (baos != null)baos.Close();
			}
		}

		/// <summary>
		/// ̐̕擪Ɍw^O𗎂Ƃ
		/// </summary>
		/// <param name="argTagText">w^ONX</param>
		/// <param name="argArgData"></param>
		/// <returns>w^Oꂽ</returns>
		internal String CombineXML(String argTagText, String argArgData)
		{
			// Passing a null map writes the tag with no attributes.
			return CombineXML(argTagText, argArgData, null);
		}

		/// <summary>
		/// ̐̕擪ɑ(std)w^O𗎂Ƃ
		/// </summary>
		/// <param name="argTagText">w^ONX</param>
		/// <param name="argArgData">^OɊ܂ޕ</param>
		/// <param name="argAttributeMap">^Ȏstrute(L[Ƒ̒)</param>
		/// <returns>w^Oꂽ</returns>
		internal String CombineXML(String argTagText, String argArgData, Dictionary<String, String> argAttributeMap)
		{
			// Tag name, attribute keys, values and text are appended as they are, with no XML
			// escaping, and attributes follow the dictionary's enumeration order. For example, tag
			// T with id=1 and text v yields <T id="1">v</T>.
			StringBuilder tmpSB = new StringBuilder();
			tmpSB.Append("<").Append(argTagText);
			if (argAttributeMap != null) {
				foreach (KeyValuePair<String, String> ent in argAttributeMap) {
					tmpSB.Append(" ").Append(ent.Key).Append("=\"").Append(ent.Value).Append("\"");
				}
			}
			tmpSB.Append(">").Append(argArgData).Append("</").Append(argTagText).Append(">");
			return tmpSB.ToString();
		}

		/// <summary>
		/// bZ[WXẘJn<?\
		/// ?>ȍ~̕kľā}[W
		/// </summary>
		/// <param name="argXmlDoc">
		/// XbgLXghLXg(҂LbZ[W)
		/// </param>
		/// <returns>؂̂鏈{bZ[W</returns>
		/// <exception cref="ArgumentOutOfRangeException">z͈݂̖</exception>
		internal byte[] TrimXmlHeader(byte[] argXmlDoc)
		{
			// Decodes the bytes as UTF-8, finds the first ?> and keeps everything from the first <
			// after it, dropping the declaration and any whitespace before the root. For example,
			// <?xml version="1.0"?> followed by a newline and <a/> becomes <a/>. If no < follows,
			// IndexOf gives -1 and Substring throws ArgumentOutOfRangeException.
			String xmlHeaderEndStr = "?>";
			String xmlHeadStartStr = "<";

			String xmlDocStr = System.Text.Encoding.GetEncoding(DefaultEnc).GetString(argXmlDoc);;

			String resultDocStr = "";
			int xmlHeadEndIndex = xmlDocStr.IndexOf(xmlHeaderEndStr);
			//?\>̊܂܂Ă邩
			if (xmlHeadEndIndex == -1)
			{
				// Input with no ?> is returned as the same array, not decoded and re-encoded.
				return argXmlDoc;
			}
			else
			{
				resultDocStr = xmlDocStr.Substring(xmlHeadEndIndex + xmlHeaderEndStr.Length);
				return System.Text.Encoding.GetEncoding(DefaultEnc).GetBytes(resultDocStr.Substring(resultDocStr.IndexOf(xmlHeadStartStr)));
			}
		}

		/// <summary>
		/// ̃bZ[WAl̂<?\
		/// ?>wb_}[W
		/// </summary>
		/// <param name="argXmlDoc">
		/// XbgLXghLXg(҂LbZ[W)
		/// </param>
		/// <returns>͂LbZ[W</returns>
		internal byte[] AppendXmlHeader(byte[] argXmlDoc)
		{
			// Bytes 0x3C 0x3F are <? in UTF-8, so input that already starts with a declaration or
			// processing instruction is returned unchanged. Null input, or input shorter than two
			// bytes, is also returned as it is.
			if (argXmlDoc != null && argXmlDoc.Length >= 2)
			{
				if ((argXmlDoc[0] == 0x3C) && (argXmlDoc[1] == 0x3F))
				{
					return argXmlDoc;
				}
				else
				{
					
					byte[] xmlVersion = null;

					//JgOȏBy106[VۂB
					//?>\...1050[VۂB
					xmlVersion = System.Text.Encoding.GetEncoding(DefaultEnc).GetBytes("<?xml version=\"1.0\" encoding=\"" + DefaultEnc + "\"?>\n");

					return ConcatByteArrays(new object[]{xmlVersion, argXmlDoc});
				}
			}
			else
			{
				return argXmlDoc;
			}
		}

		/// <summary>
		/// bZ[W̌
		/// </summary>
		/// <param name="argByteArrays">̃bZ[W̔z</param>
		/// <returns>bZ[Wʂ</returns>
		/// <exception cref="ArgumentException">z͈݂̖</exception>
		internal byte[] ConcatByteArrays(object[] argByteArrays)
		{
			// Null or empty input gives null. A single element is cast and returned as the same
			// array, not copied, and may itself be null.
			if (argByteArrays == null || argByteArrays.Length < 1)
			{
				return null;
			}
			else if(argByteArrays.Length == 1)
			{
				return (byte[])argByteArrays[0];
			}

			// The first pass sums the lengths and skips null elements. For example, parts of 3
			// bytes, null and 2 bytes size the result at 5. If every part is null or empty, a new
			// zero-length array is returned.
			int count = 0;
			for (int i = 0; i < argByteArrays.Length; i++)
			{
				byte[] binaryArray = (byte[])argByteArrays[i];
				if (binaryArray != null)
				{
					count += binaryArray.Length;
				}
			}

			if (count == 0)
			{
				return new byte[0];
			}
			
			byte[] resultArray = new byte[count];
			
			// pos is a long to use the CopyTo overload with a long index. Each non-null part is
			// placed directly after the previous one.
			long pos = 0;
			for (int i = 0; i < argByteArrays.Length; i++) {
				byte[] srcArray = (byte[])argByteArrays[i];
				if (srcArray != null)
				{
					int length = srcArray.Length;
					srcArray.CopyTo(resultArray, pos);
					pos += length;
				}
			}
			
			return resultArray;
		}

		/// <summary>
		/// PIN̓_CAO\\B
		/// @ʏ̖͂PINłɎgpB
		/// </summary>
		/// <param name="argShareData">ۑf[^</param>
		/// <returns>
		/// L^NvƂtrueAL^Ƃÿ{^falseB
		/// </returns>
		public bool OpenPinInputDialog(ShareData argShareData)
		{
			// An empty name selects the dialog variant without a label.
			return OpenPinInputDialog("", argShareData);
		}

		/// <summary>
		/// PIN̓_CAO\\B
		/// </summary>
		/// <param name="argName">_CAOɕ\閼O(null͋֎~)B</param>
		/// <param name="argShareData">ۑf[^</param>
		/// <returns>
		/// L^NvƂtrueAL^Ƃÿ{^falseB
		/// </returns>
		public bool OpenPinInputDialog(string argName, ShareData argShareData)
		{
			bool flag = false;

			// Null and empty names both open the plain dialog. Any other name is shown with a
			// colon after it, so ABC appears as ABC:.
			if (argName == null || argName.Equals(""))
			{
				flag = argShareData.OpenInputDialog();
			}
			else
			{
				flag = argShareData.OpenInputDialog(argName + ":");
			}

			// After the dialog is accepted, the name entry from ShareData's information is stored
			// as the user name. Any exception from that lookup or cast stores an empty string
			// instead, and a cancelled dialog leaves the user name untouched.
			if (flag)
			{
				string userName = "";
				try
				{
					userName = (string)argShareData.GetInformation()["name"];
				}
				catch(Exception)
				{
					userName = "";
				}
				argShareData.SetUserName(userName);
			}

			return flag;
		}
		#endregion

		#region
		/// <summary>
		///  ؖKvȎC^Cł큔؂ł邽߂ɎggpB
		/// </summary>
		/// <param name="argShareData">ۑf[^</param>
		/// <returns>Zbg[N</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal bool SaveCert(ShareData argShareData)
		{
			// Reads the certificate through the encryption field rather than from ShareData, so a
			// caller must assign that field first. Each card failure is shown, logged and followed
			// by a new PIN prompt; accepting retries the read, cancelling ends the loop with
			// false. It returns true once the certificate has been cached.
			System.Type[] classTypes = new System.Type[] {typeof(ShareData)};
			string methodName = "SaveCert";
			bool retryFlag = true;

			while(retryFlag)
			{
				try
				{
					SaveCert(encryption.GetCertificate(), argShareData);
				}
				catch (ComponentException ce)
				{
					argShareData.CloseIcCardAccessWindow();
					AppsExceptionFactory e = new AppsExceptionFactory();
					e.SetClassCode(ClassCode);
					e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
					e.SetPointCode("01");
					e.SetCause(ce);
					string e_mes = e.GetExceptionMessage();
					argShareData.ErrorMessage(e_mes);
					PrintMessage(e_mes, ce);

					//Scbgo͗p_CAO\
					retryFlag = OpenPinInputDialog(argShareData);
					continue;
				}
				break;
			}
			return retryFlag;
		}

		/// <summary>
		/// ؖۑsB
		/// @{ZpfWbNA`̏ꍇAɂ֘AԌƃXbgID֘A
		/// t[ۑsB
		/// </summary>
		/// <param name="argCert">طۑؖ</param>
		/// <param name="argShareData">ۑf[^</param>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal virtual void SaveCert(byte[] argCert, ShareData argShareData)
		{
			// Overridable hook. This version hands the bytes to ShareData's certificate cache, and
			// Sign, Verify, GetCertificate and the retrying SaveCert all end up here.
			argShareData.CacheCert(argCert);
		}

		/// <summary>
		/// ͒l𐔒lݔ肷B
		/// </summary>
		/// <param name="argValue">݂ɑΉ镶</param>
		/// <returns>
		/// lȂanull܂͋󕶎͋ȉ
		/// trueAlȊOʂfalseB
		/// </returns>
		internal bool IsNumeric(String argValue)
		{
			bool result = false;
			try
			{
				//ɎgĂB
				double.Parse(argValue);
				result = true;
			}
			catch (FormatException)
			{
				//Ȃ
			}
			return result;
		}

		/// <summary>
		/// ͈݂̐̔GpGtB
		/// </summary>
		/// <param name="argValue">̒cǏKCKvȔp</param>
		/// <param name="argDigitNumberKey">ɕtol</param>
		/// <param name="argShareData">ۑf[^</param>
		/// <returns>
		/// l}ʓlȉ̎truẽl͈͊OȂfalse
		/// </returns>
		/// <exception cref="AppsRuntimeException">l͈͂Ȃ,AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal bool IsCorrectDigitNumber(String argValue, String argDigitNumberKey, ShareData argShareData)
		{
			System.Type[] classTypes = new System.Type[] {typeof(String), typeof(String), typeof(ShareData)};
			string methodName = "IsCorrectDigitNumber";
			bool result = false;

			string digitNumberDocument = null;
			try
			{
				// The limit is read from the environment data under argDigitNumberKey. A value
				// that does not parse as an int raises point code 01, with the key and value in
				// the message. Any other failure, such as a null argValue or a missing value,
				// raises point code 02.
				digitNumberDocument = argShareData.GetEnvironmentDataAccess().GetEnvironment(argDigitNumberKey);
				int digitNumber = int.Parse(digitNumberDocument);
				// The length must be at most the limit. With a limit of 8, 12345678 passes and
				// 123456789 fails, and an empty string passes for any non-negative limit.
				if (argValue.Length <= digitNumber)
				{
					result = true;
				}
			}
			catch (FormatException nfe)
			{
				StringBuilder message = new StringBuilder();
				message.Append("環境情報の最大桁数を数値に変換できません。");
				message.Append("(key=");
				message.Append(argDigitNumberKey);
				message.Append(", value=");
				message.Append(digitNumberDocument);
				message.Append(")");
				AppsExceptionFactory e = new AppsExceptionFactory();
				e.SetClassCode(ClassCode);
				e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				e.SetPointCode("01");
				e.SetCauseCode(AppsExceptionFactory.ErrorCodeMaxDigitNumberNotChange);
				e.SetErrorMessage(message.ToString());
				e.SetCause(nfe);
				throw e.CreateAppsRuntimeException();
			}
			catch (Exception ex)
			{
				AppsExceptionFactory e = new AppsExceptionFactory();
				e.SetClassCode(ClassCode);
				e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				e.SetPointCode("02");
				e.SetCauseCode(AppsExceptionFactory.ErrorCodeUnknown);
				e.SetCause(ex);
				throw e.CreateAppsRuntimeException();
			}
			return result;
		}

		/// <summary>
		/// O:ShowMessagexsB
		/// @ExceptionڍׂɊւ͏͐{ZpboZߗpBł܂BԈ͏A
		/// </summary>
		/// <param name="argShowMessage">OɕۑXbNȂo͂郁bZ[W</param>
		/// <param name="argException">O</param>
		/// <seealso cref="ILog"/>
		internal void PrintMessage(String argShowMessage, Exception argException)
		{
			// Without an exception the message is logged at Info level. With one, the message and
			// exception are logged together at Fatal level.
			if (argException == null)
			{
				logger.Info(argShowMessage);
			}
			else
			{
				logger.Fatal(argShowMessage, argException);
			}
		}

		/// <summary>
		/// IvVؖvoɃbZ[WԂ܂<br/>
		/// Exceptioṇbn̂Ƃ͗pӂĂ
		/// </summary>
		/// <param name="argVerifyCert">ؖoݒ</param>
		/// <returns>̃bZ[W</returns>
		internal String GetVerifyCertMessage(bool argVerifyCert)
		{
			string message = "";
			// The returned text is used only for the debug line at the start of Verify.
			if (argVerifyCert)
			{
				message = "改ざんチェックと証明書検証を行います";
			}
			else
			{
				message = "改ざんチェックを行います";
			}
			return message;
		}

		/// <summary>
		/// Ăw薼nbVlƁA֘A즬τ̃n[JnbVp¬B
		/// Xbg͈78oCgȉƂB
		/// </summary>
		/// <param name="argFileName">Ώۃt@Cv</param>
		/// <param name="isSmallGoods">StOIvVonb0BIvVngbVpbg̕v߂B</param>
		/// <returns>qibnbVpbgjƂẴne</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal EbMessageDigest GetFileHash(String argFileName, bool isSmallGoods, ShareData argShareData)
		{
			System.Type[] classTypes = new System.Type[] {typeof(string), typeof(bool), typeof(ShareData)};
			string methodName = "GetFileHash";

			//t@CvmFiJNX,Kv΁Aɂ肼ݒ肵܂B
			if (argFileName.Trim().Length == 0)
			{
				return null;
			}
			else if (argFileName.LastIndexOf(".") <= 0 || argFileName.EndsWith("."))
			{
				//g݂ďꍇ
				AppsExceptionFactory e = new AppsExceptionFactory();
				e.SetClassCode(ClassCode);
				e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				e.SetPointCode("01");
				e.SetCauseCode(AppsExceptionFactory.ErrorCodeSpecifiedFileWithoutExtention);
				throw e.CreateAppsRuntimeException();
			}

			EbMessageDigest messageDigest = null;
			try
			{
				// When isSmallGoods is true, the file is never read and the digest is an empty
				// array; otherwise the file contents are hashed. Read failures map to point code
				// 02, BouncyCastle security errors to point code 03 and anything else to point
				// code 04.
				if (isSmallGoods)
				{
					messageDigest = new EbMessageDigest();
					messageDigest.SetDigest(new byte[0]);
				}
				else
				{
					messageDigest = EbMessageDigestUtils.CreateHash(argFileName);
				}
			}
			catch (IOException)
			{
				AppsExceptionFactory e = new AppsExceptionFactory();
				e.SetClassCode(ClassCode);
				e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				e.SetPointCode("02");
				e.SetCauseCode(AppsExceptionFactory.ErrorCodeFailedToReadSpecifiedFile);
				throw e.CreateAppsRuntimeException();
			}
			catch (Org.BouncyCastle.Security.SecurityUtilityException ex)
			{
				AppsExceptionFactory e = new AppsExceptionFactory();
				e.SetClassCode(ClassCode);
				e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				e.SetPointCode("03");
				e.SetCause(ex);
				e.SetCauseCode(1001);
				throw e.CreateAppsRuntimeException();
			}
			catch (Exception ex)
			{
				AppsExceptionFactory e = new AppsExceptionFactory();
				e.SetClassCode(ClassCode);
				e.SetMethodCode(methodCodeFactory.GetCode(methodName, classTypes));
				e.SetPointCode("04");
				e.SetCause(ex);
				e.SetCauseCode(1002);
				throw e.CreateAppsRuntimeException();
			}
			return messageDigest;
		}

		/// <summary>
		/// XbgLXghLXg(҂LbZ[W)
		/// </summary>
		/// <param name="argSignedData">XbgڍׂmF</param>
		/// <returns>؏؂̃LXghLXgI[Ȃ</returns>
		/// <exception cref="AppsRuntimeException">AvP[Rs[Echj</exception>
		/// <seealso cref="AppsRuntimeException"/>
		internal List<XmlElement> FindSignatureElement(byte[] argSignedData)
		{
			List<XmlElement> result = new List<XmlElement>();
			string codeStr = "SignedDocument";

			// Uses the root element if it is SignedDocument, otherwise the first SignedDocument
			// descendant in document order. If there is none, an ArgumentException is thrown,
			// which Verify wraps with point code 01.
			XmlElement element = XmlUtils.CreateDocument(argSignedData).DocumentElement;
			if (!element.Name.Equals(codeStr))
			{
				XmlNodeList list = element.GetElementsByTagName(codeStr);
				if (list == null || list.Count == 0)
				{
					throw new ArgumentException("No <" + codeStr + "> element.");
				}
				element = (XmlElement)list.Item(0);
			}

			// The first Object descendant is removed from the parsed tree, so Signature elements
			// inside it are not collected. RemoveChild accepts only a direct child, so that Object
			// must sit directly under SignedDocument. Only the parsed copy changes, never
			// argSignedData.
			XmlElement objElement = (XmlElement)element.GetElementsByTagName("Object").Item(0);

			//Of[^͉GgŌn
			element.RemoveChild(objElement);

			XmlNodeList signatureList = element.GetElementsByTagName("Signature");

			for (int i = 0; i < signatureList.Count; i++)
			{
				XmlElement signatureElement = (XmlElement)signatureList.Item(i);
				//SignatureblgvfO̓LXgh́A܂ƂȂXubNɂȂĂԂ΂̂ł̒gƂSARsB
				if (signatureElement.HasAttribute("xmlns"))
				{
					result.Add(signatureElement);
				}
			}
			return result;
		}

		/// <summary>
		/// Each call puts a new topmost dialog titled argTitle into msgDialog and shows it.
		/// </summary>
		internal virtual void OpenConsole(String argTitle)
		{
			msgDialog = new MessageDialog();
			msgDialog.TopMost = true;
			msgDialog.Text = argTitle;
			if (!msgDialog.Visible)
			{
				msgDialog.Visible = true;
			}
		}

		/// <summary>
		/// Shared by the three console methods; null means no console dialog is currently held.
		/// </summary>
		private MessageDialog msgDialog;
		/// <summary>
		/// If OpenConsole was not called first, an untitled dialog that is not topmost is created
		/// on first use. The message is then appended and the dialog is shown if hidden.
		/// </summary>
		internal virtual void PrintConsole(String argMessage)
		{
			if (msgDialog == null)
			{
				msgDialog = new MessageDialog();
			}
			msgDialog.PrintMessage(argMessage);
			if (!msgDialog.Visible)
			{
				msgDialog.Visible = true;
			}
		}

		internal void CloseConsole()
		{
			// Clears the text, hides the dialog and drops the reference, so the next PrintConsole
			// or OpenConsole builds a new dialog. With no dialog held, nothing happens.
			if (msgDialog != null)
			{
				msgDialog.TopMost = false;
				msgDialog.ClearText();
				msgDialog.Visible = false;
				msgDialog = null;
			}
		}
		#endregion
	}
}
