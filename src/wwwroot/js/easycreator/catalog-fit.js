/* QUALARA EasyCreator: loads embeds (iframe data-ec-src -> src) when they come near the viewport, and lets
   catalog blocks (.ec-catalog-ph) fill the panel they sit in and their sliders move. */
(function () {
    "use strict";

    function load(frame) {
        var src = frame.getAttribute("data-ec-src");
        if (src && !frame.getAttribute("src")) frame.setAttribute("src", src);
    }

    function start() {
        var frames = Array.prototype.slice.call(document.querySelectorAll(".qualara-easycreator-story iframe[data-ec-src]"));
        if ("IntersectionObserver" in window) {
            var io = new IntersectionObserver(function (entries) {
                entries.forEach(function (e) {
                    if (e.isIntersecting) { load(e.target); io.unobserve(e.target); }
                });
            }, { rootMargin: "200px" });
            frames.forEach(function (f) { io.observe(f); });
        } else {
            frames.forEach(load);
        }

        Array.prototype.forEach.call(document.querySelectorAll(".qualara-easycreator-story .ec-catalog-ph"), function (ph) {
            var panel = ph.parentElement;
            if (panel && panel.clientHeight > 0) {
                ph.style.maxHeight = panel.clientHeight + "px";
                ph.style.overflow = "auto";
            }
        });

        // Catalog sliders with an interval (seconds) move on by one item, back to the start after the last.
        Array.prototype.forEach.call(document.querySelectorAll(".ec-catalog-slider[data-interval]"), function (row) {
            var seconds = parseInt(row.getAttribute("data-interval"), 10);
            var item = row.querySelector(".ec-catalog-item");
            if (!(seconds > 0) || !item) return;
            setInterval(function () {
                var atEnd = row.scrollLeft + row.clientWidth >= row.scrollWidth - 1;
                row.scrollTo({ left: atEnd ? 0 : row.scrollLeft + item.offsetWidth, behavior: "smooth" });
            }, seconds * 1000);
        });
    }

    if (document.readyState === "loading") document.addEventListener("DOMContentLoaded", start);
    else start();
})();
