// Posts the login fields as an ordinary form post, so that the browser takes the sign-in cookie
// from the answer and follows its redirect.
window.dashboardSubmitLogin = function (url, username, password) {
    const form = document.createElement("form");
    form.method = "post";
    form.action = url;
    for (const [name, value] of [["username", username], ["password", password]]) {
        const input = document.createElement("input");
        input.type = "hidden";
        input.name = name;
        input.value = value;
        form.appendChild(input);
    }
    document.body.appendChild(form);
    form.submit();
};
