/*
 * Gives each field kind an explicit integer code, with None at -1 and gaps between codes; casting
 * an integer with no matching member yields an unnamed enum value rather than an error.
 */
namespace EVREREN.Integration.SelroFen.Models
{
	public enum ArcherFieldType
	{
		None = -1,
		Text = 1,
		Numeric = 2,
		Date = 3,
		ValuesList = 4,
		TrackingId = 6,
		ExternalLinks = 7,
		UserGroupList = 8,
		CrossReference = 9,
		Attachement = 11,
		Image = 12,
		CrossApplicationStatusTracking = 14,
		RecordPermissions = 15,
		Matrix = 16,
		IPAddress = 19,
		RecordStatus = 20,
		FirstPublishedDate = 21,
		LastUpdateDate = 22,
		RelatedRecord = 23,
		SubForm = 24,
		HistoryLog = 25,
		Discussion = 26,
		MultipleReferenceDisplayControl = 27,
		QuestionaireReference = 28,
		AccessHistory = 29,
		Voting = 30,
		Scheduler = 31,
		CrossApplicationStatusTrackingFieldValue = 1001,
	}
}
