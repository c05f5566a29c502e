/* QUALARA EasyCreator: parallax. Elements with data-ec-parallax="<factor>" move by factor x scroll offset
   (CSS variable --ec-parallax-y, used by the story CSS); data-ec-zoom="<z>" scales them while they pass the viewport. */
(function () {
    "use strict";

    var items = [];
    var ticking = false;

    function collect() {
        items = Array.prototype.slice.call(document.querySelectorAll(".qualara-easycreator-story [data-ec-parallax]"));
    }

    function update() {
        ticking = false;
        var vh = window.innerHeight || document.documentElement.clientHeight;
        items.forEach(function (el) {
            var factor = parseFloat(el.getAttribute("data-ec-parallax")) || 0;
            var zoom = parseFloat(el.getAttribute("data-ec-zoom")) || 0;
            var rect = el.getBoundingClientRect();
            // Offset of the element's centre from the viewport's centre.
            var offset = (rect.top + rect.height / 2) - vh / 2;
            el.style.setProperty("--ec-parallax-y", (-offset * factor).toFixed(1) + "px");
            if (zoom > 0) {
                var near = Math.max(0, 1 - Math.abs(offset) / vh);
                el.style.scale = String(1 + zoom * near);
            }
        });
    }

    function request() {
        if (!ticking) {
            ticking = true;
            window.requestAnimationFrame(update);
        }
    }

    function start() {
        collect();
        if (items.length === 0) return;
        window.addEventListener("scroll", request, { passive: true });
        window.addEventListener("resize", request);
        update();
    }

    if (document.readyState === "loading") document.addEventListener("DOMContentLoaded", start);
    else start();
})();
