// The archive service's security namespace: the search controller imports it; nothing of it is used there.
namespace UAWebArchivService.Security
{
}
