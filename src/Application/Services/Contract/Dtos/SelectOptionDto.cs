/*
 * Tree-shaped option entry: each node holds value, text and extra data; Children may be null.
 */
using System.Collections.Generic;

namespace BribeVik.Framework.Application.Services.Contract.Dtos
{
    public class SelectOptionDto
    {
        public string Value { get; set; }
        public string Text { get; set; }
        public string Ext { get; set; }
        public List<SelectOptionDto> Children { get; set; }
    }
}
