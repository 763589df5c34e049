/*
 * Sends document state changes to a dossier service as PATCH requests that carry an API key
 * header. Execute maps an activity state to a document state, prefixes the system note with the
 * process id and sends one request. ExecuteCancellation sends two requests in a fixed order chosen
 * by the document's previous state. Both go through SendRequest, which retries failed calls,
 * reports through the shared progress reporter and rethrows on failure, so the true return value
 * only means that no exception was thrown.
 */
using System.Collections.Generic;
using System.Threading;
using CECommon.Structures;
using CEActDossierManager.Helpers;
using Octobox.Dossiers.Contracts.V1.Document.Command;
using Octobox.Dossiers.Contracts.V1.Document.Dto;
using Octobox.Dossiers.Contracts.V1.Document.Enums;
using RestSharp;
using System;

namespace CEActDossierManager.Services
{
	public class UpdateDocumentStateService
	{
		/// <summary>
		/// Shared by every request: progress and errors are reported here tagged with _processId,
		/// and _ct stops retries between attempts.
		/// </summary>
		protected IProgress<ProgressMessage> _progress;
		protected int _processId;
		protected CancellationToken _ct;

		public UpdateDocumentStateService(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
		{
			_progress = progress;
			_processId = processId;
			_ct = ct;
		}

		public bool Execute(Guid documentIdExternal, string hostName, string apiKey, CECommon.ActivityStates state,
			string activeFileName, string comment, List<string> documentTags, string systemNote, IEnumerable<DocumentActivityType> activityTypes = null)
		{
			return Execute(documentIdExternal, hostName, apiKey, state, activeFileName, comment, documentTags, systemNote, activityTypes, null);
		}

		public bool Execute(Guid documentIdExternal, string hostName, string apiKey, CECommon.ActivityStates state,
			string activeFileName, string comment, List<string> documentTags, string systemNote, IEnumerable<DocumentActivityType> activityTypes,
			string username)
		{
			// An activity state with no mapping throws here, before any request is sent.
			var requestDto = GenerateRequestDto(documentIdExternal, state, activeFileName, comment, documentTags, systemNote, activityTypes, username: username);
			SendRequest(hostName, apiKey, requestDto);
			return true;
		}

		public bool ExecuteCancellation(Guid documentIdExternal, string hostName, string apiKey, int oldDocumentState)
		{
			return ExecuteCancellation(documentIdExternal, hostName, apiKey, oldDocumentState, null);
		}

		public bool ExecuteCancellation(Guid documentIdExternal, string hostName, string apiKey, int oldDocumentState, string username)
		{
			UpdateDocumentStateRequestDto requestDto;

			// The stored number is cast to DocumentState, and each accepted state sends two
			// updates in order; if the first request fails it throws, and the second is not sent.
			switch ((DocumentState)oldDocumentState)
			{
				case DocumentState.PackageCreated:
					requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.PackageAvailable, username);
					SendRequest(hostName, apiKey, requestDto);
					requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.PackageCreated, username);
					SendRequest(hostName, apiKey, requestDto);
					break;

				case DocumentState.PublishedApproval:
					requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.PublishedApprovalCancelled, username);
					SendRequest(hostName, apiKey, requestDto);
					requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.PublishedApproval, username);
					SendRequest(hostName, apiKey, requestDto);
					break;

				case DocumentState.Analysis:
				case DocumentState.PublishedApprovalCancelled:
					requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.PublishedApprovalCancelled, username);
					SendRequest(hostName, apiKey, requestDto);
					requestDto = GenerateRequestDtoCancelled(documentIdExternal, DocumentState.Analysis, username);
					SendRequest(hostName, apiKey, requestDto);
					break;

				default:
					// Any other previous state, including numbers outside the enum, sends nothing
					// and throws.
					throw new Exception("Cancellation ignored. Current document state is not valid for cancellation: " + ((DocumentState)oldDocumentState).ToString());
			}

			return true;
		}

		private void SendRequest(string baseUrl, string apiKey, UpdateDocumentStateRequestDto requestDto)
		{
			try
			{
				// A new client is built for each request, with the route appended to the given
				// host name.
				var client = new RestClient(DossierManagerRestClientOptions.Create($"{baseUrl}/api/dossiers/v1/document/State", _progress, _processId));

				var request = new RestRequest("/", Method.Patch);
				request.AddHeader("X-API-Key", apiKey);

				var command = new UpdateDocumentStateCommand
				{
					Document = requestDto
				};

				request.AddJsonBody(command);

				// A failing request is tried up to 5 times with a 2000 ms blocking wait between
				// tries, so one call can block for about 8 seconds of waiting alone. A cancelled
				// run stops waiting and throws.
				const int maxAttempts = 5;
				const int retryDelayMs = 2000;
				RestResponse? response = null;

				for (int attempt = 1; attempt <= maxAttempts; attempt++)
				{
					// Checked before every attempt, so a cancellation before the first try or
					// during a wait throws OperationCanceledException, which the catch below
					// reports and rethrows.
					_ct.ThrowIfCancellationRequested();
					response = client.Execute(request);
					if (response.IsSuccessful)
					{
						_progress.Report(new ProgressMessage("UpdateDocumentState request to dossierManager sent successfully", _processId));
						return;
					}

					if (attempt < maxAttempts)
					{
						_progress.Report(new ProgressMessage($"Attempt {attempt} failed: {response.StatusCode} - {response.ErrorMessage}. Retrying in {retryDelayMs}ms...", _processId, ProgressTypes.Error));
						// Returns early when the token is cancelled, and the check at the top of
						// the loop then throws.
						_ct.WaitHandle.WaitOne(retryDelayMs);
					}
				}

				// Reached only after every attempt has failed; response holds the last attempt.
				throw new Exception($"{response.StatusCode} - {response.ErrorMessage} - {response.ErrorException?.Message} - {response.Content}");
			}
			catch (Exception ex)
			{
				// Also catches cancellation, the exhausted-retry exception and errors while
				// building the request, so each failure is reported once before it propagates.
				_progress.Report(new ProgressMessage("Error sending UpdateDocumentState request to DossierManager:" + ex.Message, _processId, ProgressTypes.Error));
				throw;
			}
		}

		private UpdateDocumentStateRequestDto GenerateRequestDto(Guid documentIdExternal, CECommon.ActivityStates state,
			string activeFileName, string comment, List<string> documentTags, string systemNote, IEnumerable<DocumentActivityType> activityTypes, string username)
		{
			// Every listed activity state overwrites this initial value and unlisted ones throw,
			// so Importing is never sent.
			DocumentState documentState = DocumentState.Importing;

			switch (state)
			{
				case CECommon.ActivityStates.DossierManagerNotUsed:
					documentState = DocumentState.PackageAvailable;
					break;
				case CECommon.ActivityStates.InProcess:
					documentState = DocumentState.Analysis;
					break;
				case CECommon.ActivityStates.Completed:
					documentState = DocumentState.PublishedApprovalCancelled;
					break;
				case CECommon.ActivityStates.CompletedApproval:
					documentState = DocumentState.PublishedApproval;
					break;
				case CECommon.ActivityStates.Error:
					documentState = DocumentState.Error;
					break;
				case CECommon.ActivityStates.WaitCE:
					documentState = DocumentState.Imported;
					break;
				default:
					throw new Exception("Unhandled DossierManager state: " + state.ToString());
			}
			// The note is translated before the prefix is added. For example, process 42 with the
			// note "Timeout", which is shorter than 8 characters and so returned unchanged, gives
			// "[PID=42] Timeout". A null note gives "[PID=42] ".
			systemNote = $"[PID={_processId}] {ErrorTranslator.TranslateError(systemNote)}";
			var requestDto = new UpdateDocumentStateRequestDto
			{
				DocumentId = documentIdExternal,
				State = documentState,
				FileName = activeFileName,
				Comment = comment,
				DocumentTags = string.Join("|", documentTags),
				SystemNote = systemNote,
				ActivityTypes = activityTypes,
				Username = username
			};
			return requestDto;
		}

		/// <summary>
		/// Builds the minimal body used for cancellation, with only id, state and username set.
		/// </summary>
		private UpdateDocumentStateRequestDto GenerateRequestDtoCancelled(Guid documentIdExternal, DocumentState state, string username)
		{
			var requestDto = new UpdateDocumentStateRequestDto
			{
				DocumentId = documentIdExternal,
				State = state,
				Username = username,
			};

			return requestDto;
		}
	}
}
