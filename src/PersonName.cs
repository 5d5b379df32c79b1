namespace BL {
}
