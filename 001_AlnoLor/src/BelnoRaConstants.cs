/*
 * Shared constants for building and reading partner API messages: integer result codes, XPath
 * strings into the response, interop function names and argument element names. A function name is
 * passed to BelnoRaFormattingHelper.FormatMessage, which writes it into the request's Name
 * element. An argument name becomes an element name when used as a key in PatientApiFormatter.Add,
 * which writes each pair as <key>value</key> inside a PatientAPI element. The XPath strings all
 * start at EWDS, the same root element FormatMessage writes for requests, and walk down into
 * ResponseBody.
 */
using System;


namespace AlnoLor
{
    #region BelnoRaConstants

    /// <summary>
    /// Static collection of constants to be used thoughout the APP
    /// This Class cannot be inherited.
    /// </summary>
    public sealed class BelnoRaConstants
    {
        #region XPath Constants
        
        /// <summary>
        /// Result codes run from -1 to 4. Fail is 0 and Success is 1, so an int left at its default
        /// reads as Fail.
        /// </summary>
        public const int ReferToError = -1;
        public const int Fail = 0;
        public const int Success = 1;
        /// <summary>
        /// CertificateExpired shares the value 2 with AccessDenied below, so a raw 2 only has
        /// meaning once it is known which group of codes the value belongs to.
        /// </summary>
        public const int CertificateExpired = 2;
        public const int Unsuccessful = 3;
        public const int InvalidloginID = 4;


        /// <summary>
        /// These access values overlap the result codes above: AccessAllowed equals Success (1) and
        /// AccessDenied equals CertificateExpired (2). Compare a returned value only against the
        /// group it belongs to.
        /// </summary>
        public const int AccessDenied = 2;
        public const int AccessAllowed = 1;





        /// <summary>
        /// The xpath to the Outcome value in the response message.
        /// </summary>
        public const string OutcomePath = "EWDS/ResponseBody/ResponseMethod/Outcome";
        /// <summary>
        /// ExtendedDetail sits beside Success under ResponseResult, while Outcome and Content sit
        /// directly under ResponseMethod.
        /// </summary>
        public const string ExtendedDetailPath = "EWDS/ResponseBody/ResponseMethod/ResponseResult/ExtendedDetail";
        /// <summary>
        /// The xpath to the Success value in the response message.
        /// </summary>
        public const string SuccessPath = "EWDS/ResponseBody/ResponseMethod/ResponseResult/Success";
        /// <summary>
        /// The xpath to the Content value in the response message.
        /// </summary>
        public const string ContentPath = "EWDS/ResponseBody/ResponseMethod/Content";
        #endregion

        #region InteropFunction Constants

        /// <summary>
        /// Each function name carries the prefix Altatec.Interop.PatientAPI. The V2 and Ex names
        /// are separate functions, not options, so moving to one means passing a different constant
        /// as interopFunction.
        /// </summary>
        public const string GetOrganisation = "Altatec.Interop.PatientAPI.GetOrganisation";
        public const string GetPatientDemographics = "Altatec.Interop.PatientAPI.GetPatientDemographics";
        public const string GetMedicalRecord = "Altatec.Interop.PatientAPI.GetMedicalRecord";
        public const string GetEvents = "Altatec.Interop.PatientAPI.GetEvents";
        public const string GetAttachments = "Altatec.Interop.PatientAPI.GetAttachments";
        public const string GetCodedRecord = "Altatec.Interop.PatientAPI.GetCodedRecord";
        public const string GetMedicationIssues = "Altatec.Interop.PatientAPI.GetMedicationIssues";
        public const string GetPatientSequence = "Altatec.Interop.PatientAPI.GetPatientSequence";
        public const string GetChangedPatients = "Altatec.Interop.PatientAPI.GetChangedPatients";
        public const string GetChangedPatientsMR = "Altatec.Interop.PatientAPI.GetChangedPatientsMR";
        public const string GetBookedPatients = "Altatec.Interop.PatientAPI.GetBookedPatients";
        public const string GetArrivedPatients = "Altatec.Interop.PatientAPI.GetArrivedPatients";
        public const string GetSentInPatients = "Altatec.Interop.PatientAPI.GetSentInPatients";
        public const string GetCurrentUser = "Altatec.Interop.PatientAPI.GetCurrentUser";
        public const string GetMatchedPatients = "Altatec.Interop.PatientAPI.GetMatchedPatients";
        public const string SetAppointmentStatus = "Altatec.Interop.PatientAPI.SetAppointmentStatus";
        public const string GetListOfAvaliableOrganisations = "Altatec.Interop.PatientAPI.GetListOfAvaliableOrganisations";
        public const string GetBase64AttachmentData = "Altatec.Interop.PatientAPI.GetBase64AttachmentData";
        public const string FileRecord = "Altatec.Interop.PatientAPI.FileRecord";
        public const string AuthenticateExternalUser = "Altatec.Interop.PatientAPI.AuthenticateExternalUser";
        public const string AddAPIUser = "Altatec.Interop.PatientAPI.AddAPIUser";
        public const string AuthenticateAdminActivationUser = "Altatec.Interop.PatientAPI.AuthenticateAdminActivationUser";
        public const string AutoLogon = "Altatec.Interop.PatientAPI.AutoLogon";
        public const string SetAppointmentStatusEx = "Altatec.Interop.PatientAPI.SetAppointmentStatusEx";
        public const string RequireAltatecWebActivation = "Altatec.Interop.PatientAPI.RequireAltatecWebActivation";
        public const string GetAppointmentConfiguration = "Altatec.Interop.PatientAPI.GetAppointmentConfiguration";
        public const string GetUserByID = "Altatec.Interop.PatientAPI.GetUserByID";
        public const string GetAppointmentSessions = "Altatec.Interop.PatientAPI.GetAppointmentSessions";
        public const string GetSlotsForSession = "Altatec.Interop.PatientAPI.GetSlotsForSession";
        public const string BookAppointment = "Altatec.Interop.PatientAPI.BookAppointment";
        public const string CancelAppointment = "Altatec.Interop.PatientAPI.CancelAppointment";
        public const string GetPatientAppointments = "Altatec.Interop.PatientAPI.GetPatientAppointments";
        public const string SetSlotType = "Altatec.Interop.PatientAPI.SetSlotType";
        public const string GetPatientSearches = "Altatec.Interop.PatientAPI.GetPatientSearches";
        public const string GetOrganisationV2 = "Altatec.Interop.PatientAPI.GetOrganisationV2";
        public const string GetSlotsForSessionV2 = "Altatec.Interop.PatientAPI.GetSlotsForSessionV2";
        public const string AddSlotComment = "Altatec.Interop.PatientAPI.AddSlotComment";
        public const string SetSlotNotes = "Altatec.Interop.PatientAPI.SetSlotNotes";
        public const string GetBookedPatientsV2 = "Altatec.Interop.PatientAPI.GetBookedPatientsV2";
        public const string GetPatientAppointmentsV2 = "Altatec.Interop.PatientAPI.GetPatientAppointmentsV2";
        public const string GetAttachmentsV2 = "Altatec.Interop.PatientAPI.GetAttachmentsV2";
        public const string GetBase64AttachmentDataV2 = "Altatec.Interop.PatientAPI.GetBase64AttachmentDataV2";
        public const string SwapPatient = "Altatec.Interop.PatientAPI.SwapPatient";
        public const string UpdateAttachment = "Altatec.Interop.PatientAPI.UpdateAttachment";
        public const string ManageSessionHolders = "Altatec.Interop.PatientAPI.ManageSessionHolders";
        public const string UpdateConsultationVisibility = "Altatec.Interop.PatientAPI.UpdateConsultationVisibility";
        public const string GetConsultation = "Altatec.Interop.PatientAPI.GetConsultation";

        #endregion

        #region InteropArgument Constants

        /// <summary>
        /// The constant name and the element it writes can differ: PatientId writes a PatientNumber
        /// element. The string value is what goes into the request.
        /// </summary>
        public const string PatientId = "PatientNumber";
        public const string NoOfDays = "NoOfDays";
        public const string StartId = "StartId";
        public const string BatchSize = "BatchSize";
        public const string FromDate = "FromDate";
        public const string MinutesBefore = "MinutesBefore";
        public const string MinutesWithin = "MinutesWithin";
        /// <summary>
        /// AppointmentSlotId and SlotId both hold "SlotId". Adding both to one PatientApiFormatter
        /// throws ArgumentException, because its Dictionary.Add rejects a duplicate key.
        /// </summary>
        public const string AppointmentSlotId = "SlotId";
        public const string StatusId = "StatusId";
        public const string DocumentId = "DocumentId";
        public const string AttachmentPath = "AttachmentPath";
        public const string AttachmentFile = "AttachmentFile";
        /// <summary>
        /// The Partner's Unique Guid.
        /// </summary>
        public const string ExternalPartyKey = "ExternalPartyKey";

        /// <summary>
        /// Toggles whether the GetOrganisation function should try to validate an ALTATEC user account.
        /// </summary>
        public const string ValidateAltatecUser = "ValidateAltatecUser";
        /// <summary>
        /// FormatMessage adds this key itself when its CompressData argument is true. A caller who
        /// has already added CompressData to the formatter then gets a duplicate-key
        /// ArgumentException.
        /// </summary>
        public const string Compress = "CompressData";
        public const string MrXml = "MrXml";
        public const string MatchedTerms = "MatchedTerms";
        /// <summary>
        /// Well not hashed actually, its just to pass the CDB as encrypted parameter
        /// </summary>
        public const string HashedId = "HashedId";
        public const string UserGuid = "UserGuid";
        /// <summary>
        /// These three values are lowercase, and XML element names are case-sensitive, so CDB
        /// ("cdb") and CdbHeader ("Cdb") name different elements.
        /// </summary>
        public const string UserName = "username";
        public const string UserPassword = "password";
        public const string CDB = "cdb";
        public const string UserInRoleId = "UserInRoleId";
        public const string CanAutoLogon = "AutoLogon";
        /// <summary>
        /// bookingNote starts with a lowercase letter, while the element it writes, BookingNote,
        /// does not.
        /// </summary>
        public const string bookingNote = "BookingNote";
        public const string BookedBy = "BookedBy";
        public const string BookingReason = "BookingReason";
        public const string SlotId = "SlotId";
        public const string EndDate = "EndDate";
        /// <summary>
        /// SlotType writes a SlotTypeId element, not SlotType.
        /// </summary>
        public const string SlotType = "SlotTypeId";  
        public const string AppointmentSessionId = "AppointmentSessionId";
        public const string AppSite = "AppSite";
        public const string SearchGuid = "SearchGuid";
        public const string Site = "Site";
        public const string ReportType = "ReportType";
        public const string Notes = "Notes";
        public const string Comment = "Comment";
        public const string Provisional = "Provisional";
        public const string PfsVisibility = "PfsVisibility";
        public const string AttachmentGuid = "AttachmentGuid";
        /// <summary>
        /// addSessionHolder and removeSessionHolder keep their lowercase first letter in the
        /// element names they write.
        /// </summary>
        public const string addSessionHolder = "addSessionHolder";
        public const string removeSessionHolder = "removeSessionHolder";
        /// <summary>
        /// These three constants have a Header suffix only in code, not in their values.
        /// ExternalPartyKeyHeader holds the same string as ExternalPartyKey above.
        /// </summary>
        public const string CdbHeader = "Cdb";
        public const string MessageNameHeader = "MessageName";
        public const string ExternalPartyKeyHeader = "ExternalPartyKey";
        public const string ConsultationGuid = "ConsultationGuid";
        #endregion
    }

    #endregion
}
