/*
 * Creates, reads, edits and deletes tags on the tags route and edits the tags on a protected
 * object. Each tag call first clears the instance Headers so headers left by an earlier call are
 * not sent. It then builds the URL, so guid x gives tags/x, and passes it to a RestService helper.
 * Only GetTagList catches exceptions: it logs them and returns the empty list created before the
 * call, so a failure looks like an empty tag list. EditProtectedObjectTags hands the work to the
 * inherited PatchProtectedObject and leaves Headers as they are.
 */
using System;
using System.Collections.Generic;
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.DTO;
using Tallatix.Kodo.Core.Infrastructure.Helpers;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Services.Dto;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Requests;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class TagRestService : RestService
    {
        public TagRestService(string server) : base(server)
        {
        }

        public TagDTO AddNewTag(TagDTO newTag)
        {
            Headers.Clear();
            var urlBuilder = new UrlBuilder("tags");
            return PostBasic<TagDTO, TagDTO>(urlBuilder.Build(), newTag);
        }

        public RestResponseObject<string> DeleteTag(string guid)
        {
            Headers.Clear();
            var urlBuilder = new UrlBuilder("tags/" + guid);
            return DeleteWithErrorResponse<string>(urlBuilder.Build());
        }

        public ProtectedObjectDetails EditProtectedObjectTags(string objectGuid, TagsGuidList tagList)
        {
            return PatchProtectedObject(objectGuid, tagList);
        }

        public TagDTO EditTag(string guid, TagEditDTO tag)
        {
            Headers.Clear();
            var urlBuilder = new UrlBuilder("tags/" + guid);
            return PUTBasic<TagEditDTO, TagDTO>(urlBuilder.Build(), tag);
        }

        public TagDTO GetTagByGuid(string guid)
        {
            Headers.Clear();
            var urlBuilder = new UrlBuilder("tags/" + guid);
            return GetPlain<TagDTO>(urlBuilder.Build());
        }

        public List<TagDTO> GetTagList()
        {
            List<TagDTO> results = new List<TagDTO>();
            try
            {
                Headers.Clear();
                var urlBuilder = new UrlBuilder("tags");
                // A null result from GetPlain replaces the empty list and is returned as it is.
                results = GetPlain<List<TagDTO>>(urlBuilder.Build());
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"GetTagList error:");
            }

            return results;
        }
    }
}
