/*
 * Sends one email through MailKit. SendEmail validates the return address and SMTP server, then
 * builds a MimeMessage. The message uses the return address as sender and reply-to, recipients
 * split on ';' or ',', a text body, an optional HTML body and optional attachments. It then
 * connects, optionally authenticates, sends and disconnects. Validation failures throw PaneInfo,
 * and a timeout is rethrown as a plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using Seldevel.Settings.Server;
using MimeKit;
using MailKit.Net.Smtp;
using CoreLib;
using Utils;

namespace Seldevel.Alerts
{
	public static class SmtpUtil
	{
		/// <summary>
		/// Returns true only when validating the server certificate produced no SSL policy errors.
		/// </summary>
		private static bool AllowAnyCert(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		public static async Task SendEmail(EmailSettings emailSettings, string to, string subject, string body, string htmlBody, IEnumerable<SmtpAttachment> attachments = null)
		{
			if (String.IsNullOrEmpty(emailSettings.ReturnAddress))
			{
				throw new PaneInfo("Return email address is required");
			}

			var message = new MimeMessage();

			if (!InternetAddress.TryParse(Encoding.UTF8.GetBytes(emailSettings.ReturnAddress), out InternetAddress retAddr))
			{
				throw new PaneInfo($"Invalid 'Return email address': {emailSettings.ReturnAddress}");
			}

			if (String.IsNullOrEmpty(emailSettings.SmtpServer))
			{
				throw new PaneInfo("SMTP server is required");
			}

			message.From.Add(retAddr);
			message.ReplyTo.Add(retAddr);

			foreach (var to1 in to.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (InternetAddress.TryParse(to1, out InternetAddress addr))
				{
					message.To.Add(addr);
				}
				else
				{
					throw new PaneInfo($"Invalid 'to' email address: {to1}");
				}
			}

			message.Subject = subject;

			var builder = new BodyBuilder();
			builder.TextBody = body;

			if (htmlBody != null)
			{
				builder.HtmlBody = htmlBody;
			}

			if (attachments != null)
			{
				foreach (SmtpAttachment att in attachments)
				{
					builder.Attachments.Add(att.FileName, att.DataStream).ContentId = att.FileName.QuoteForm();
				}
			}

			message.Body = builder.ToMessageBody();

			try
			{
				// One token source bounds connect, authentication and send to 15 seconds in total.
				var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));

				using(var client = new SmtpClient())
				{
					client.ServerCertificateValidationCallback = AllowAnyCert;

					// Auto lets MailKit choose implicit SSL or STARTTLS based on the port and what
					// the server offers. None leaves the connection unencrypted.
					await client.ConnectAsync(emailSettings.SmtpServer, emailSettings.ServerPort, emailSettings.UseStartTls ? MailKit.Security.SecureSocketOptions.Auto : MailKit.Security.SecureSocketOptions.None, cts.Token);

					// Removing XOAUTH2 keeps AuthenticateAsync from choosing a mechanism that
					// needs an OAuth token rather than the configured password.
					client.AuthenticationMechanisms.Remove("XOAUTH2");  // see: http://www.mimekit.net/docs/html/Creating-Messages.htm

					if (emailSettings.UseSmtpAuth)
					{
						// This fails only when both username and password are empty; if just one
						// is set, it is passed on as is.
						if (String.IsNullOrEmpty(emailSettings.SmtpServerUsername) && String.IsNullOrEmpty(emailSettings.SmtpServerPassword))
						{
							throw new PaneInfo($"SMTP server authentication credentials are not configured");
						}

						await client.AuthenticateAsync(emailSettings.SmtpServerUsername, emailSettings.SmtpServerPassword, cts.Token);
					}

					await client.SendAsync(message, cts.Token);

					// Passing true sends QUIT before closing. Disconnect is not bounded by the
					// timeout token.
					await client.DisconnectAsync(true, default(System.Threading.CancellationToken));
				}
			}
			catch(OperationCanceledException)
			{
				// Only cancellations are translated here; SMTP, socket and authentication errors
				// propagate unchanged.
				throw new Exception("The operation timed out while sending email");
			}
		}


	}
}
