namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A lead's enrolment in a nurturing campaign.</summary>
public class EnrollLeadRequest
{
}
