/*
 * Entity for one kitchen menu item row, holding titles, description, image, category, kitchen
 * number, department name, price and a suspend-until value. MenuManagerDb maps it to its table and
 * keys it by the database-generated AutoId.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MenuManager
{
    public class MenuKitchens
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int AutoId { get; set; }
        //设置即时全部更改menu名称
        public int UsedCustomTitle { get; set; } = 0;
        /// <summary>
        /// Required and limited to 255 characters; this string is separate from the integer AutoId
        /// that serves as the key.
        /// </summary>
        [Required]
        [StringLength(255)]
        public string Id { get; set; } = null;
        [StringLength(255)]
        public string StoreId { get; set; } = null;
        [StringLength(1024)]
        public string OriginalTitle { get; set; } = null;
        [StringLength(1024)]
        public string Title { get; set; } = null;
        [StringLength(1024)]
        public string ChineseTitle { get; set; } = null;
        [StringLength(1024)]
        public string Description { get; set; } = null;
        [StringLength(1024)]
        public string ImageUrl { get; set; } = null;
        [StringLength(255)]
        public string Categorie { get; set; } = null;
        /// <summary>
        /// A long number that defaults to 0; the code here does not fix its unit.
        /// </summary>
        public long SuspendUntil { get; set; } = 0;
        [StringLength(50)]
        public string KitchenNumber { get; set; } = null;
        [StringLength(1024)]
        public string MenuType { get; set; } = null;
        /// <summary>
        /// An int that defaults to 0, so prices carry no fractional part in this type.
        /// </summary>
        public int Price { get; set; } = 0;
        [StringLength(100)]
        public string DeptName { get; set; } = null;
    }
}
